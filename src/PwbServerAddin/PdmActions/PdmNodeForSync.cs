/*
 * Represents one PDM node in a CAD-to-Aras synchronisation request. It is built either from an XML
 * request element or from an existing PDM node, and holds that node's status, key, class and
 * instance data. The status can be set as a string or as an enum; each setter keeps the other form
 * in step and reloads PdmKey. CreatePdmNode and CreateNewVersion create or re-generate Aras items
 * and record them in the caller's lists of new objects, relations and referenced CAD file nodes.
 * GetPdmObject loads the item lazily and caches it, and GetResponseXmlElement writes the node back
 * into the response XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Xml;
using Aras.IOM;
using PwbServerAddin.Base;
using PwbServerAddin.Base.Exceptions;
using PwbArasCommon;

namespace PwbServerAddin.PdmActions
{
    /// <summary>
    /// Exchange data of PDM node between CAD library and Aras
    /// </summary>
    class PdmNodeForSync : NodeForSync
    {
        /// <summary>
        /// For each instance in assembly: required for custom logic
        /// </summary>
        protected IDictionary<string, string> _CustomAttrDict;

        /// <summary>
        /// _PdmStatusString and _PdmStatus are two forms of the same status. The PdmStatusString
        /// and PdmStatus setters convert each one into the other, so code should assign through
        /// those properties and not write one field alone.
        /// </summary>
        private string _PdmStatusString;
        private PdmStatus _PdmStatus;
        /// <summary>
        /// These four readonly fields are assigned only in the XML-request constructor, and only
        /// when the request status is EXISTING, NEW_IN_TRANSACTION or TO_BE_DELETED. They stay null
        /// for other statuses and for nodes built from an existing PdmNode. _PdmInstanceKey is
        /// additionally set only when a relation key replaced PdmKey.
        /// </summary>
        private readonly string _PdmInstanceKey;
        private readonly string _PdmLeft;
        private readonly string _PdmRight;
        private readonly string _InstanceName;
        /// <summary>
        /// Caches the Aras item wrapper for this node. GetPdmObject fills it on first use.
        /// CreatePdmNode, QueryExistingItem, GetPdmNodeForExistingItem, ExpandExistingDocument and
        /// ReplacePdmObject overwrite it with the item they created, found or generated, so later
        /// GetPdmObject calls return that item.
        /// </summary>
        private PdmObject _ExistingPdmObject;

        /// <summary>
        /// Reads the node from its request element: tag, class, info, the superseding markers, the
        /// status and, for nodes already known to PDM, the attribute block under pdmNodePath. The
        /// order of steps matters. PdmStatusString is assigned before the attribute block is read,
        /// because the setter both picks the enum tested there and loads PdmKey from OBID. The
        /// custom attribute dictionary is loaded before createNewVersion is evaluated, because the
        /// "check" case depends on it.
        /// </summary>
        public PdmNodeForSync(
            XmlElement RequestPdmNodeXmlElement,
            Aras.IOM.Innovator InnovatorObj,
            PdmSessionInfo PdmSessionInfoObj,
            ref XmlElement ResponseFunctionXmlElement,
            ref List<UserMessage> UserMessages,
            ref TempFileWriter Log)
            : base(RequestPdmNodeXmlElement, InnovatorObj, PdmSessionInfoObj, ref ResponseFunctionXmlElement, ref UserMessages, ref Log)
        {
            XmlTag = RequestPdmNodeXmlElement.Name;
            PdmClass = _RequestNodeXmlElement.GetAttribute("pdmClass");
            PdmInfo = _RequestNodeXmlElement.GetAttribute("pdmInfo");

            // XmlElement.GetAttribute returns an empty string for a missing attribute, so the
            // ToLower comparisons below never see null. Any value other than "true" or "check",
            // including an empty one, leaves CreateNewVersionAtSync false.
            string CreateNewVersionStr = _RequestNodeXmlElement.GetAttribute("createNewVersion");

            _Log.WriteLine("PdmNodeForSync.PdmNodeForSync -> '" + XmlTag + "', '" + PdmClass + "' -> _PdmInfo:'" + PdmInfo + "', CreateNewVersionStr:'" + CreateNewVersionStr + "'", true);

            // Used in this constructor only for its IsNullOrEmpty checks.
            ArasUtil ArasUtilObj = new ArasUtil(_PdmSessionInfoObj);

            // PwbNewlyCreatedInPrevStepSupersedes
            string NewlyCreatedInPrevStepSupersedesStr = _RequestNodeXmlElement.GetAttribute("PwbNewlyCreatedInPrevStepSupersedes");
            // A non-empty PwbNewlyCreatedInPrevStepSupersedes marks the node as created in the
            // previous transaction and keeps the attribute value in
            // SupersededInInPreviousTransaction. An empty or missing attribute clears the flag and
            // leaves that property null.
            if (ArasUtilObj.IsNullOrEmpty(NewlyCreatedInPrevStepSupersedesStr))
            {
                NewlyCreatedInPreviousTransaction = false;
            }
            else
            {
                _Log.WriteLine("PdmNodeForSync.PdmNodeForSync -> NewlyCreatedInPrevStepSupersedesStr: '" + NewlyCreatedInPrevStepSupersedesStr + "'", true);
                NewlyCreatedInPreviousTransaction = true;
                SupersededInInPreviousTransaction = NewlyCreatedInPrevStepSupersedesStr;
            }

            // PwbNewlyCreatedInEarlierStepSupersedes
            string NewlyCreatedInEarlierStepSupersedesStr = _RequestNodeXmlElement.GetAttribute("PwbNewlyCreatedInEarlierStepSupersedes");
            // Same rule for the earlier-step marker. The two markers are independent, so both
            // flags can be true at once.
            if (ArasUtilObj.IsNullOrEmpty(NewlyCreatedInEarlierStepSupersedesStr))
            {
                NewlyCreatedInEarlierTransaction = false;
            }
            else
            {
                _Log.WriteLine("PdmNodeForSync.PdmNodeForSync -> NewlyCreatedInEarlierStepSupersedesStr: '" + NewlyCreatedInEarlierStepSupersedesStr + "'", true);
                NewlyCreatedInEarlierTransaction = true;
                SupersededInInEarlierTransaction = NewlyCreatedInEarlierStepSupersedesStr;
            }

            // The setter runs UpdatePdmStatusEnum. It sets PdmStatus and, for every status except
            // NOT_IN_PDM, reads PdmKey from the OBID attribute. A missing pdmStatus arrives as an
            // empty string, falls to the default case and throws PwbInternalSrvExc, aborting
            // construction.
            PdmStatusString = _RequestNodeXmlElement.GetAttribute("pdmStatus");

            // Only these three statuses read the attribute block. TO_BE_MOVED and NOT_IN_PDM nodes
            // skip it: their PdmClass stays the pdmClass XML attribute, and their part number,
            // left/right values, instance name and PdmAttrDict stay null.
            if (PdmStatus == PdmStatus.EXISTING ||
                PdmStatus == PdmStatus.NEW_IN_TRANSACTION ||
                PdmStatus == PdmStatus.TO_BE_DELETED)
            {
                XmlUtil XmlUtilObj = new XmlUtil();

                // PdmKey is taken from OBID here as well. PdmClass is overwritten with the block's
                // Class attribute, replacing the pdmClass XML attribute read earlier.
                PdmKey = XmlUtilObj.GetNodeValueByXPath(_RequestNodeXmlElement, pdmNodePath + @"/" + @"a[@name=""OBID""]");
                PdmClass = XmlUtilObj.GetNodeValueByXPath(_RequestNodeXmlElement, pdmNodePath + @"/" + @"a[@name=""Class""]");
                PdmPartNumber = XmlUtilObj.GetNodeValueByXPath(_RequestNodeXmlElement, pdmNodePath + @"/" + @"a[@name=""PdmPartNumber""]");
                _PdmLeft = XmlUtilObj.GetNodeValueByXPath(_RequestNodeXmlElement, pdmNodePath + @"/" + @"a[@name=""Left""]");
                _PdmRight = XmlUtilObj.GetNodeValueByXPath(_RequestNodeXmlElement, pdmNodePath + @"/" + @"a[@name=""Right""]");

                // PDM object class known?
                if (!ArasUtilObj.IsNullOrEmpty(PdmClass))
                {
                    PdmNodeUtil PdmNodeUtilObj = new PdmNodeUtil();

                    // For main classes that use a separate relation per instance, a non-empty
                    // PwbRelationKey becomes PdmKey and the OBID moves to PdmInstanceKey. Example:
                    // OBID "A1" with PwbRelationKey "R7" gives PdmKey "R7" and PdmInstanceKey
                    // "A1". Without a relation key, PdmKey stays the OBID.
                    if (_PdmSessionInfoObj.UseSeparateRelationsForInstances(PdmNodeUtilObj.GetPdmMainClass(PdmClass)))
                    {
                        string PwbRelationKey = XmlUtilObj.GetNodeValueByXPath(_RequestNodeXmlElement, pdmNodePath + @"/" + @"a[@name=""PwbRelationKey""]");
                        if (!ArasUtilObj.IsNullOrEmpty(PwbRelationKey))
                        {
                            _PdmInstanceKey = PdmKey;
                            PdmKey = PwbRelationKey;
                        }
                    }
                }

                // The instance name comes from the cadProperties child of the block, not from its
                // direct attributes.
                _InstanceName = XmlUtilObj.GetNodeValueByXPath(_RequestNodeXmlElement, pdmNodePath + @"/" + @"cadProperties/a[@name=""CadInstanceName""]");

                // PdmAttrDict is created only when at least one attribute is configured. With an
                // empty list it stays null and the loop does not run. An attribute name listed
                // twice keeps its first value, and the duplicate is only logged.
                List<string> CadStructureAttrsToCopyToNewGen = _PdmSessionInfoObj.GetCadStructureAttrsToCopyToNewGen();
                if (CadStructureAttrsToCopyToNewGen.Count > 0)
                {
                    PdmAttrDict = new Dictionary<string, string>();
                }
                foreach (string Attr in CadStructureAttrsToCopyToNewGen)
                {
                    string AttrVal = XmlUtilObj.GetNodeValueByXPath(_RequestNodeXmlElement, pdmNodePath + @"/" + @"a[@name=""" + Attr + @"""]");
                    _Log.WriteLine("PdmNodeForSync.PdmNodeForSync -> attr to copy: '" + Attr + "' -> '" + AttrVal + "'", true);
                    if (!PdmAttrDict.ContainsKey(Attr))
                        PdmAttrDict.Add(Attr, AttrVal);
                    else
                        _Log.WriteLine("PdmNodeForSync.PdmNodeForSync -> duplicate attribute!", true);

                }

            }

            // Custom attributes are looked up by the final PdmKey, which may be the relation key.
            // CustomAttrDictExists fills _CustomAttrDict through ref, and its contents are logged.
            // CreateNewVersion and GetCreateNewVersionValue read this dictionary later.
            if (!string.IsNullOrEmpty(PdmKey))
            {
                if (_PdmSessionInfoObj.CustomAttrDictExists(PdmKey, ref _CustomAttrDict))
                {
                    _Log.WriteLine("PdmNodeForSync.PdmNodeForSync -> _CustomAttrDict:", true);
                    foreach (KeyValuePair<string, string> kvp in _CustomAttrDict)
                    {
                        _Log.WriteLine(" -> '" + kvp.Key + "' -> '" + kvp.Value + "'", true);
                    }
                }
            }
            
            // The comparisons are case-insensitive, so "TRUE" also sets the flag. For "check",
            // GetCreateNewVersionValue decides from the CreateNewGenAtUpdate custom attribute
            // loaded just above.
            CreateNewVersionAtSync = false;
            if (CreateNewVersionStr.ToLower() == "true")
            {
                CreateNewVersionAtSync = true;
            }
            else if (CreateNewVersionStr.ToLower() == "check")
            {
                CreateNewVersionAtSync = GetCreateNewVersionValue(CreateNewVersionStr);
            }
        }

        /// <summary>
        /// Builds the node from an existing PdmNode instead of request XML. _PdmNode is assigned
        /// before PdmStatus on purpose. The status setter calls UpdatePdmKey, which falls back to
        /// _PdmNode's item id when there is no request element and throws if _PdmNode is null.
        /// NOT_IN_PDM does not reload the key.
        /// </summary>
        public PdmNodeForSync(
            PdmNode PdmNodeObj,
            PdmStatus PdmStatusObj,
            string XmlTag,
            Aras.IOM.Innovator InnovatorObj,
            PdmSessionInfo PdmSessionInfoObj,
            ref System.Xml.XmlElement ResponseFunctionXmlElement,
            ref List<UserMessage> UserMessages,
            ref TempFileWriter Log)
            : base(PdmNodeObj, InnovatorObj, PdmSessionInfoObj, ref ResponseFunctionXmlElement, ref UserMessages, ref Log)
        {
            _PdmNode = PdmNodeObj;
            PdmStatus = PdmStatusObj;
            // XmlTag becomes the element name that GetResponseXmlElement creates for this node.
            this.XmlTag = XmlTag;

            PdmClass = _PdmNode.GetPdmClass();
            // For nodes built this way, PdmInfo carries the item id, and it is written back as the
            // pdmInfo attribute of the response.
            PdmInfo = _PdmNode.InternalItem.getID();
            IsStandardPart = false;
        }

        public string XmlTag { get; set; }

        /// <summary>
        /// Setting the text updates the enum through UpdatePdmStatusEnum. Unknown text throws. Any
        /// status other than NOT_IN_PDM also reloads PdmKey, so a key assigned before the status is
        /// overwritten.
        /// </summary>
        public string PdmStatusString
        {
            get { return _PdmStatusString; }
            set { _PdmStatusString = value; UpdatePdmStatusEnum(); }
        }

        /// <summary>
        /// Setting the enum updates the text through UpdatePdmStatusString, with the same PdmKey
        /// reload as the string setter.
        /// </summary>
        public PdmStatus PdmStatus
        {
            get { return _PdmStatus; }
            set { _PdmStatus = value; UpdatePdmStatusString(); }
        }

        public string PdmClass { get; set; }

        public string PdmInfo { get; set; }

        public string PdmKey { get; set; }

        public string PdmPartNumber { get; set; }

        /// <summary>
        /// Non-null only when a PwbRelationKey replaced PdmKey in the XML constructor. It then
        /// holds the object's OBID.
        /// </summary>
        public string PdmInstanceKey
        {
            get { return _PdmInstanceKey; }
        }

        public string PdmLeft
        {
            get { return _PdmLeft; }
        }

        public string PdmRight
        {
            get { return _PdmRight; }
        }

        public string InstanceName
        {
            get { return _InstanceName; }
        }

        public bool IsStandardPart { get; set; }

        public bool CreateNewVersionAtSync { get; set; }

        public bool NewlyCreatedInPreviousTransaction { get; set; }

        public string SupersededInInPreviousTransaction { get; set; }

        public bool NewlyCreatedInEarlierTransaction { get; set; }

        public string SupersededInInEarlierTransaction { get; set; }



        /// <summary>
        /// Returns a small summary of the node. Id is null when no key was loaded, for example for
        /// a NOT_IN_PDM node built from XML.
        /// </summary>
        public IDictionary<string, string> ToDictionary()
        {
            return new Dictionary<string, string> {
                { "Type", PdmClass },
                { "Id", PdmKey },
                { "Status", PdmStatusString }
            };
        }

        /// <summary>
        /// Request attribute values configured to be copied to a new generation. It is null unless
        /// the XML constructor read an attribute block and at least one such attribute is
        /// configured.
        /// </summary>
        public Dictionary<string, string> PdmAttrDict { get; set; }

        /// <summary>
        /// On first call, loads the item with id PdmKey from the main class of PdmClass, checks it
        /// with CheckItem, wraps it and marks the wrapper not to create a new version. Later calls
        /// return the cached wrapper without looking at PdmKey again, so a changed key only takes
        /// effect after another method replaces the cache.
        /// </summary>
        public PdmObject GetPdmObject()
        {
            if (_ExistingPdmObject == null)
            {
                ArasUtil ArasUtilObj = new ArasUtil(_PdmSessionInfoObj);
                PdmNodeUtil PdmNodeUtilObj = new PdmNodeUtil();
                string MainClass = PdmNodeUtilObj.GetPdmMainClass(PdmClass);
                _Log.WriteLine("PdmNodeForSync.GetPdmObject -> trying to get PDM object '" + MainClass + "'/'" + PdmKey + "'", true);
                Item ExistingPdmItem = _Innovator.getItemById(MainClass, PdmKey);

                ArasUtilObj.CheckItem(ExistingPdmItem, "Object of type '" + MainClass + "' does not exist.");

                _ExistingPdmObject = new PdmObject(_Innovator, GetSessionInfo(), ref ExistingPdmItem, ref _Log);
                _ExistingPdmObject.CreateNewVersion = false;
            }

            return _ExistingPdmObject;
        }

        /// <summary>
        /// Swaps the cached wrapper. CreateNewVersion uses it so that later GetPdmObject calls
        /// return the new generation. The ref parameter is only read.
        /// </summary>
        public void ReplacePdmObject(ref PdmObject PdmObj)
        {
            _ExistingPdmObject = PdmObj;
        }

        /// <summary>
        /// Creates new pdm node with attributes
        /// </summary>
        public AutonameResult CreatePdmNode(PsnNodeForSync PsnNode, ref List<PdmObject> NewlyCreatedPdmObjs, ref HashSet<RefCadFileNodeForSync> RefCadFileNodes, ref TempFileWriter Log,
           IDictionary<string, string> PartDialogAttributes, IDictionary<string, string> CadDocDialogAttributes,
           IDictionary<string, string> DocumentAttributes, IDictionary<string, string> CadStdAttrs, IDictionary<string, string> UserDefCadAttrs, ref IDictionary<string, string> OutputAutonameDict, PdmObject ContextPdmObj, StructurePsnNodeForSync StructurePsnNodeForSyncObj = null)
        {
            // Builds one attribute dictionary for the new item and creates the item, unless a
            // matching standard part is found. Sources are applied in this order: autoname number,
            // pre-processed dialog attributes, autoname outputs, standard-part flag, CAD part
            // number and mapped attributes, dialog attributes, classification, original part
            // number, environment values, archive file name, data version. Whether a custom
            // pre-processing method ran decides which later sources may overwrite earlier values.
            // The node ends up NEW_IN_TRANSACTION with the item id as PdmKey.
            using (var tt = new TimeTrace("PdmNodeForSync.CreatePdmNode", _PdmSessionInfoObj, true))
            {
                Item ExistingPdmItem;


                PdmNodeUtil PdmNodeUtilObj = new PdmNodeUtil();
                ArasUtil ArasUtilObj = new ArasUtil(_PdmSessionInfoObj, _Log);

                // Fill diconary with attributes
                
                string OrigCadPartnumberAttr = _PdmSessionInfoObj.GetOrigCadPartnumberAttr();
                _Log.WriteLine("PdmNodeForSync.CreatePdmNode -> OrigCadPartnumberAttr: " + OrigCadPartnumberAttr, true);
                // Stays empty without a PSN node, so the original CAD part number attribute is
                // then never added.
                string OrigCadPartnumber = "";
                if (PsnNode != null)
                {
                    OrigCadPartnumber = PsnNode.CadPartNumber;
                    _Log.WriteLine("PdmNodeForSync.CreatePdmNode -> OrigCadPartnumber: " + OrigCadPartnumber, true);
                    _PdmSessionInfoObj.CurrentContextForSoapError = "CadPartNumber=" + PsnNode.CadPartNumber;
                }

                // New autoname framework
                AutonameResult AutonameValue = new AutonameResult();
                // Autonaming runs only when a rule is configured. Its item number is written into
                // the dialog attributes for the node's kind. Unless a custom method pre-processed
                // the dialogs, its file name also becomes the CAD file name. Without a rule,
                // AutonameValue stays a default AutonameResult.
                string AutonameRuleName = _PdmSessionInfoObj.UseAutonameRule();
                tt.Log("1");
                if (!ArasUtilObj.IsNullOrEmpty(AutonameRuleName))
                {
                    AutonameValue = PdmNodeUtilObj.GetAutonameValue(_Innovator, _PdmSessionInfoObj, _Log, AutonameRuleName, PdmClass, CadStdAttrs, UserDefCadAttrs, CadDocDialogAttributes, PartDialogAttributes, ArasUtilObj, ref OutputAutonameDict, ContextPdmObj);

                    // An empty item number aborts creation with PwbSrvExc before any item is
                    // created in Aras.
                    if (AutonameValue.Itemnumber.Length == 0)
                    {
                        throw new PwbSrvExc("Part number does not fit to convention");
                    }
                    _Log.WriteLine("PdmNodeForSync.CreatePdmNode -> autoname value '" + AutonameValue.Itemnumber + "' for PDM type '" + PdmClass + "'", true);
                    // ItemNumberAttr stays "-" for classes that are not a BOM part, CAD file or
                    // design table. In that case the number goes under "-" into a fresh local
                    // dictionary that nothing else reads, so only the log records it.
                    string ItemNumberAttr = "-";

                    IDictionary<string, string> DialogAttributes = new Dictionary<string, string>();
                    if (_PdmSessionInfoObj.IsArasBomObjectType(PdmClass))
                    {
                        ItemNumberAttr = _PdmSessionInfoObj.GetBomPartNumberAttr();
                        DialogAttributes = PartDialogAttributes;
                    }
                    else if (_PdmSessionInfoObj.IsCadFileType(PdmClass))
                    {
                        ItemNumberAttr = _PdmSessionInfoObj.GetCadFilePartNumberAttr();
                        DialogAttributes = CadDocDialogAttributes;
                    }
                    else if (_PdmSessionInfoObj.GetDesignTableObjectType() == PdmClass)
                    {
                        ItemNumberAttr = _PdmSessionInfoObj.GetDesignTableFileDocumentNumberAttr();
                        DialogAttributes = DocumentAttributes;
                    }
                    else
                    {
                        _Log.WriteLine("PdmNodeForSync.CreatePdmNode -> autoname ('" + AutonameValue.Itemnumber + "'/'" + AutonameValue.Filename + "') only valid for part and CAD document items.", true);
                    }
                    // DialogAttributes points at the caller's own dictionary, so the autoname
                    // number is written into PartDialogAttributes, CadDocDialogAttributes or
                    // DocumentAttributes in place. It is therefore part of the dialog values
                    // merged later in this method.
                    if (DialogAttributes.ContainsKey(ItemNumberAttr))
                    {
                        DialogAttributes[ItemNumberAttr] = AutonameValue.Itemnumber;
                    }
                    else
                    {
                        DialogAttributes.Add(ItemNumberAttr, AutonameValue.Itemnumber);
                    }

                    // Records the rename from the CAD part number to the autoname number in the
                    // session-wide RenamedItemNumbers. A later rename of the same CAD number
                    // replaces the target: "ABC" to "P-1", then "ABC" to "P-2", leaves "P-2".
                    if (CadStdAttrs.ContainsKey(_PdmSessionInfoObj.GetEnvPartNumberAttribute()))
                    {
                        string OldCadPartNumber = CadStdAttrs[_PdmSessionInfoObj.GetEnvPartNumberAttribute()];
                        _Log.WriteLine("PdmNodeForSync.CreatePdmNode -> item number:'" + OldCadPartNumber + "' -> '" + AutonameValue.Itemnumber + "'", true);
                        if (_PdmSessionInfoObj.RenamedItemNumbers.ContainsKey(OldCadPartNumber))
                        {
                            _PdmSessionInfoObj.RenamedItemNumbers[OldCadPartNumber] = AutonameValue.Itemnumber;
                        }
                        else
                        {
                            _PdmSessionInfoObj.RenamedItemNumbers.Add(OldCadPartNumber, AutonameValue.Itemnumber);
                        }
                    }
                }

                tt.Log("2");

                // Pre-process CadAttrs, PartAttrs & CadDocAttrs
                IDictionary<string, string> CalcAttrDict;

                // Returns whether a custom method calculated the dialog attributes and hands back
                // the base dictionary CalcAttrDict. That flag decides below whether the CAD part
                // number, the dialog attributes and the autoname file name may overwrite what the
                // method produced.
                var CalledCustomMethodForDlgPreProc = PdmNodeUtilObj.PreProcessDialogAttributes(
                    GetSessionInfo(), _Innovator, _Log, PdmClass, CadStdAttrs, UserDefCadAttrs, PartDialogAttributes, CadDocDialogAttributes, out CalcAttrDict, ContextPdmObj, PdmNodeUtil.PreProcessDlg.CreateDialog);

                tt.Log("3");

                // Add Autoname to output attributes
                foreach (KeyValuePair<string, string> entry in OutputAutonameDict)
                {
                    // Autoname outputs overwrite calculated values, except the autoname values
                    // themselves, the log lines and any key containing "Cad". The match is
                    // case-sensitive: "CadTitle" is skipped, "cad_title" is copied.
                    if (entry.Key == "AutonameValue" || entry.Key == "AutonameValueFilename" || entry.Key == "LogLines" || entry.Key.Contains("Cad"))
                        continue;
                    if (CalcAttrDict.ContainsKey(entry.Key))
                    {
                        CalcAttrDict[entry.Key] = entry.Value;
                    }
                    else
                    {
                        CalcAttrDict.Add(entry);
                    }
                }

                string CalledCustomMethodForDlgPreProcStr = CalledCustomMethodForDlgPreProc ? "true" : "false";
                _Log.WriteLine("PdmNodeForSync.CreatePdmNode -> CalledCustomMethodForDlgPreProcStr:" + CalledCustomMethodForDlgPreProcStr, true);
                if (CalledCustomMethodForDlgPreProc)
                {
                    if (CalcAttrDict != null)
                    {
                        _Log.WriteLine("PdmNodeForSync.CreatePdmNode -> after custom method:", true);
                        foreach (KeyValuePair<string, string> kvp in CalcAttrDict)
                        {
                            _Log.WriteLine("'" + kvp.Key + "' / '" + kvp.Value + "'", true);
                        }
                    }
                }

                string MainClass = "";
                string SubClass = "";
                // Splits PdmClass into main and sub class. The main class chooses the branches
                // below, and a PdmClass different from its main class becomes the classification.
                PdmNodeUtilObj.GetPdmClassInformation(PdmClass, ref MainClass, ref SubClass);

                // For standard parts, the configured attribute of the main class is forced to its
                // configured value, replacing any calculated one. The constructor from a PdmNode
                // sets IsStandardPart to false.
                if (IsStandardPart)
                {
                    string StandardPartAttributeName = _PdmSessionInfoObj.GetStdPartAttr(MainClass);
                    string StandardPartAttributeValue = _PdmSessionInfoObj.GetStdPartAttrValue(MainClass);

                    CalcAttrDict[StandardPartAttributeName] = StandardPartAttributeValue;
                }

                tt.Log("4");

                IDictionary<string, string> AttributesForPart;
                IDictionary<string, string> AttributesForCadDoc;
                // Both output dictionaries are empty when PsnNode is null, so the mapped-attribute
                // loops below add nothing.
                GetMappedAttributes(PsnNode, out AttributesForPart, out AttributesForCadDoc);

                // For BOM parts, the CAD part number is added as the part number. It replaces an
                // existing value only when no custom method ran. Mapped attributes then fill only
                // keys not yet present, so calculated values always win over mappings.
                if (MainClass == GetSessionInfo().GetArasBomObjectType())
                {
                    // Add part number, required for standard part search
                    if (PsnNode != null)
                    {
                        if (!CalcAttrDict.ContainsKey(GetSessionInfo().GetBomPartNumberAttr()))
                            CalcAttrDict.Add(GetSessionInfo().GetBomPartNumberAttr(), PsnNode.CadPartNumber);
                        else if (!CalledCustomMethodForDlgPreProc)
                        {
                            CalcAttrDict[GetSessionInfo().GetBomPartNumberAttr()] = PsnNode.CadPartNumber;
                        }

                        foreach (KeyValuePair<string, string> kvp in AttributesForPart)
                        {
                            if (!CalcAttrDict.ContainsKey(kvp.Key))
                            {
                                CalcAttrDict.Add(kvp.Key, kvp.Value);
                                _Log.WriteLine("PdmNodeForSync.CreatePdmNode -> added mapped attribute (Part): '" + kvp.Key + "'/'" + kvp.Value + "'", true);
                            }
                        }
                    }

                }
                else if (MainClass == GetSessionInfo().GetCadFileType())
                {
                    // CAD documents follow the same rules, using the CAD file part number
                    // attribute and the document mappings.
                    if (PsnNode != null)
                    {
                        if (!CalcAttrDict.ContainsKey(GetSessionInfo().GetCadFilePartNumberAttr()))
                        {
                            CalcAttrDict.Add(GetSessionInfo().GetCadFilePartNumberAttr(), PsnNode.CadPartNumber);
                        }
                        else if (!CalledCustomMethodForDlgPreProc)
                        {
                            CalcAttrDict[GetSessionInfo().GetCadFilePartNumberAttr()] = PsnNode.CadPartNumber;
                        }

                        foreach (KeyValuePair<string, string> kvp in AttributesForCadDoc)
                        {
                            if (!CalcAttrDict.ContainsKey(kvp.Key))
                            {
                                CalcAttrDict.Add(kvp.Key, kvp.Value);
                                _Log.WriteLine("PdmNodeForSync.CreatePdmNode -> added mapped attribute (CAD doc): '" + kvp.Key + "'/'" + kvp.Value + "'", true);
                            }
                        }

                        // CatiaCms document type?
                        if (GetSessionInfo().IsCMIArchiveType(MainClass, SubClass))
                        {
                            // For archive document types, the node's archive root part number is
                            // added under its configured attribute when the attribute is absent.
                            // When present, it is replaced only if the node's value is non-empty,
                            // so an empty node value never clears a calculated one.
                            if (GetSessionInfo().SessionInfoContainsAttr(GetSessionInfo().ArchiveRootPartNumber))
                            {
                                string ArchiveRootPartNumberAttr = GetSessionInfo().GetSessionInfoAttribute(GetSessionInfo().ArchiveRootPartNumber);
                                _Log.WriteLine("PdmNodeForSync.CreatePdmNode -> ArchiveRootPartNumber: '" + ArchiveRootPartNumberAttr + "'/'" + PsnNode.CadArchiveRootPartNumber + "'", true);
                                if (CalcAttrDict.ContainsKey(ArchiveRootPartNumberAttr))
                                {
                                    // only overwrite, if value is not null and not an empty string:
                                    if (!ArasUtilObj.IsNullOrEmpty(PsnNode.CadArchiveRootPartNumber))
                                    {
                                        _Log.WriteLine("PdmNodeForSync.CreatePdmNode -> ArchiveRootPartNumber'" + ArchiveRootPartNumberAttr + "' already exists in table, overwriting the old value '" + CalcAttrDict[ArchiveRootPartNumberAttr] + "'", true);

                                        CalcAttrDict[ArchiveRootPartNumberAttr] = PsnNode.CadArchiveRootPartNumber;
                                    }
                                    else
                                    {
                                        _Log.WriteLine("PdmNodeForSync.CreatePdmNode -> ArchiveRootPartNumberAttr'" + ArchiveRootPartNumberAttr + "' already exists in table, not overwriting the existing value '" + CalcAttrDict[ArchiveRootPartNumberAttr] + "' because 'PsnNode.CadArchiveRootPartNumber' is null or empty", true);
                                    }
                                }
                                else
                                {
                                    CalcAttrDict.Add(ArchiveRootPartNumberAttr, PsnNode.CadArchiveRootPartNumber);
                                }
                            }
                            // The content file name attribute is added from the node when absent.
                            // When present, it is replaced only if the node's archive root part
                            // number is non-empty.
                            if (GetSessionInfo().SessionInfoContainsAttr(GetSessionInfo().ArchiveContentFileName))
                            {
                                string ArchiveContentFileNameAttr = GetSessionInfo().GetSessionInfoAttribute(GetSessionInfo().ArchiveContentFileName);
                                _Log.WriteLine("PdmNodeForSync.CreatePdmNode -> ArchiveContentFileName: '" + ArchiveContentFileNameAttr + "'/'" + PsnNode.CadArchiveContentFileName + "'", true);
                                if (CalcAttrDict.ContainsKey(ArchiveContentFileNameAttr))
                                {
                                    // only overwrite, if value is not null and not an empty string:
                                    if (!ArasUtilObj.IsNullOrEmpty(PsnNode.CadArchiveRootPartNumber))
                                    {
                                        _Log.WriteLine("PdmNodeForSync.CreatePdmNode -> ArchiveContentFileName'" + ArchiveContentFileNameAttr + "' already exists in table, overwriting the old value '" + CalcAttrDict[ArchiveContentFileNameAttr] + "'", true);

                                        CalcAttrDict[ArchiveContentFileNameAttr] = PsnNode.CadArchiveRootPartNumber;
                                    }
                                    else
                                    {
                                        _Log.WriteLine("PdmNodeForSync.CreatePdmNode -> ArchiveContentFileName'" + ArchiveContentFileNameAttr + "' already exists in table, not overwriting the existing value '" + CalcAttrDict[ArchiveContentFileNameAttr] + "' because 'PsnNode.CadArchiveRootPartNumber' is null or empty", true);
                                    }
                                }
                                else
                                {
                                    CalcAttrDict.Add(ArchiveContentFileNameAttr, PsnNode.CadArchiveContentFileName);

                                }
                            }

                        }

                    }
                }

                // Fill dictionary with other attributes - if NOT using a custom method to calc the attribute values
                if (!CalledCustomMethodForDlgPreProc)
                {
                    // When no custom method ran, the dialog attributes for the node's kind are
                    // merged on top through AddAttributes. Dialog input, including the autoname
                    // number written above, therefore overrides the part number and mapped values,
                    // while null dialog values leave existing keys untouched.
                    _Log.WriteLine("PdmNodeForSync.CreatePdmNode -> main class:'" + MainClass + "', sub class:'" + SubClass + "'", true);
                    if (MainClass == GetSessionInfo().GetArasBomObjectType())
                    {
                        _Log.WriteLine("PdmNodeForSync.CreatePdmNode -> using attributes from part creation dialog", true);
                        if (PartDialogAttributes != null)
                        {
                            AddAttributes(ref CalcAttrDict, PartDialogAttributes);
                        }
                    }
                    else if (MainClass == GetSessionInfo().GetCadFileType())
                    {
                        // part attributes from part dialog have already been added above
                        if (!((_PdmSessionInfoObj.UseBomPartStructure())
                          && (_PdmSessionInfoObj.IsCMIArchiveType(MainClass, SubClass))))
                        {
                            // Reached unless a BOM part structure is used together with an archive
                            // document type; in that combination the document dialog values are
                            // not merged.
                            _Log.WriteLine("PdmNodeForSync.CreatePdmNode -> using attributes from document creation dialog.", true);
                            if (CadDocDialogAttributes != null)
                            {
                                AddAttributes(ref CalcAttrDict, CadDocDialogAttributes);
                            }
                        }
                    }
                    else if (GetSessionInfo().IsDesignTable(MainClass))
                    {
                        if (DocumentAttributes != null)
                        {
                            AddAttributes(ref CalcAttrDict, DocumentAttributes);
                        }
                    }
                }

                // A sub class is stored as classification unless a value for it was already
                // calculated. Classes equal to their main class get no classification entry.
                if (MainClass != PdmClass)
                {
                    // we must add the classification, which in this case is a sub class of the DocumentType
                    if (!CalcAttrDict.ContainsKey("classification"))
                    {
                        CalcAttrDict.Add("classification", PdmClass);
                    };
                };

                // add OriginalCadPartNumber
                if (!GetSessionInfo().IsDesignTable(MainClass))
                {
                    // The original CAD part number is recorded only when both the attribute name
                    // is configured and a PSN node supplied a number, and never for design tables.
                    if ((!string.IsNullOrEmpty(OrigCadPartnumberAttr)) && (!string.IsNullOrEmpty(OrigCadPartnumber)))
                    {
                        CalcAttrDict.Add(OrigCadPartnumberAttr, OrigCadPartnumber);
                    }
                }

                // Add environment attributes
                bool UseCustomEnvironment;
                string[] CustomEnvironments, CustomEnvironmentValues;
                // Environment names and values are paired by index, so the values array is
                // expected to be at least as long as the names array.
                _PdmSessionInfoObj.UseCustomEnvironment(out UseCustomEnvironment, out CustomEnvironments, out CustomEnvironmentValues);

                if (UseCustomEnvironment)
                {
                    for (int i = 0; i < CustomEnvironments.Length; i++)
                    {
                        CalcAttrDict.Add(CustomEnvironments[i], CustomEnvironmentValues[i]);
                    }
                }

                // Adapt attributes of document content
                if (_PdmSessionInfoObj.IsCMIArchiveType(MainClass, SubClass))
                {
                    // update (or initialize) ContentFileNameAttrValue to match PDM part number
                    SetArchiveContentFileName(CalcAttrDict);
                }

                // PWB NX import: version only in center node (#i57151)
                if (_PdmSessionInfoObj.PwbNxUseLegacyMatrixTrafos())
                {
                    // With legacy matrix transformations, the data version is read from the PSN
                    // node's properties element and added only when non-empty. Without a node or
                    // node element it stays empty and nothing is added.
                    string PwbDataVersionAttr = "";

                    if (PsnNode != null)
                    {
                        if (PsnNode.NodeXmlElement != null)
                        {
                            XmlUtil XmlUtilObj = new XmlUtil();
                            string PropertiesTagVal = GetSessionInfo().GetPropertiesTag();
                            PwbDataVersionAttr = XmlUtilObj.GetNodeValueByXPath(PsnNode.NodeXmlElement, PropertiesTagVal + @"/a[@name=""" + _PdmSessionInfoObj.GetPwbDataVersionAttr() + @"""]");
                        }
                    }
                    if (!ArasUtilObj.IsNullOrEmpty(PwbDataVersionAttr))
                    {
                        CalcAttrDict.Add(_PdmSessionInfoObj.GetPwbDataVersionAttr(), PwbDataVersionAttr);
                    }
                }

                if (CalcAttrDict != null)
                {
                    foreach (KeyValuePair<string, string> kvp in CalcAttrDict)
                    {
                        _Log.WriteLine("Attributes: '" + kvp.Key + "' / '" + kvp.Value + "'", true);
                    }
                }

                tt.Log("5");

                // A CAD document whose structure node is a standard part is first looked up by its
                // CAD part number, with ReconnectStd set only around that lookup. When
                // QueryExistingItem finds the part, it has already set the cached object, written
                // the response XML and set the key, and no new item is created.
                bool CheckAttributeValueLength = _PdmSessionInfoObj.CheckAttributeValueLength();
                bool StandardPartFound = false;
                if ((PsnNode != null)
                    && (StructurePsnNodeForSyncObj != null)
                    && (GetSessionInfo().GetCadFileType() == MainClass)
                    && StructurePsnNodeForSyncObj.IsStandardPart())
                {
                    _PdmSessionInfoObj.ReconnectStd = true;
                    StandardPartFound = QueryExistingItem(PsnNode, PsnNode.CadPartNumber);
                    _PdmSessionInfoObj.ReconnectStd = false;
                }

                if (!StandardPartFound)
                {
                    // Do not set VersionPropName, otherwise, we cannot use autoname!
                    ExistingPdmItem = ArasUtilObj.CreateLockedItem(_Innovator, GetSessionInfo().GetCadFileType(), GetSessionInfo().GetArasBomObjectType(), GetSessionInfo().GetCadDocAuthoringTool(),
                        GetSessionInfo().GetExternalOwnerAttrName(), GetSessionInfo().GetExternalOwnerAttrValue(), MainClass, CalcAttrDict,
                        out string itemClassName, CheckAttributeValueLength, GetSessionInfo().GetTypeInfo());

                    // The created item is checked, wrapped as the cached PDM object and marked not
                    // to create a new version, so GetPdmObject returns it from here on.
                    ArasUtilObj.CheckItem(ExistingPdmItem);

                    tt.Log("5 - after ArasUtilObj.CreateItem");

                    _ExistingPdmObject = new PdmObject(_Innovator, GetSessionInfo(), ref ExistingPdmItem, ref Log);

                    _ExistingPdmObject.CreateNewVersion = false;

                    // Post-processing data is attached only when a post-processing method is
                    // configured, the structure node is known and the new item is a CAD document.
                    // It carries the structure node's source id and its include-part and
                    // include-drawing flags.
                    string postProcNewItemMethodName = _PdmSessionInfoObj.GetPostProcNewItemMethodName();
                    if (!ArasUtilObj.IsNullOrEmpty(postProcNewItemMethodName))
                    {
                        if (StructurePsnNodeForSyncObj != null)
                        {
                            if (_ExistingPdmObject.IsCadDoc())
                            {
                                _ExistingPdmObject.SetDataForPostProcNewItem(StructurePsnNodeForSyncObj.CreatedFromId(), "", StructurePsnNodeForSyncObj.IncludePart(), StructurePsnNodeForSyncObj.IncludeDrawing());
                            }
                        }
                        else
                        {
                            _Log.WriteLine("PdmNodeForSync.CreatePdmNode -> StructurePsnNodeForSyncObj is null, not calling PdmNodeUtilObj.CallCustomPostProcNewItemMethod", true);
                        }
                    }
                }

                // new autoname framework: set autoname value as new file name
                if (!CalledCustomMethodForDlgPreProc)
                {
                    // This also runs for a found standard part. Without an autoname rule, the file
                    // name comes from the default AutonameResult.
                    _ExistingPdmObject.FilenameOfCad = AutonameValue.Filename;
                    _Log.WriteLine("PdmNodeForSync.CreatePdmNode -> set PdmObject.FilenameOfCad from autoname:'" + _ExistingPdmObject.FilenameOfCad + "'", true);
                }

                if (!StandardPartFound)
                {
                    // Found standard parts are not listed as newly created, but a referenced CAD
                    // file node is still added whenever a PSN node exists.
                    NewlyCreatedPdmObjs.Add(_ExistingPdmObject);
                }

                if (PsnNode != null)
                {
                    RefCadFileNodeForSync RefCadFileNodeObj = new RefCadFileNodeForSync(PsnNode, this, _ResponseFunctionXmlElement, _UserMessages, _Log, _PdmSessionInfoObj);
                    RefCadFileNodes.Add(RefCadFileNodeObj);
                }

                // The user message shows the BOM part number attribute of the resulting object,
                // whatever its class, and says whether the object was reused or created.
                string BomPartNumberAttr = _PdmSessionInfoObj.GetBomPartNumberAttr();
                string ItemNr = _ExistingPdmObject.GetPdmAttrVal(BomPartNumberAttr);

                if (StandardPartFound)
                {
                    _UserMessages.Add(new UserMessage("Using existing standard Part '" + PdmClass + "' with name '" + ItemNr + "'.", MessageType.Information));
                }
                else
                {
                    _UserMessages.Add(new UserMessage("Created '" + PdmClass + "' with name '" + ItemNr + "'.", MessageType.Information));
                }

                // The status setter reloads PdmKey from the request OBID or from the original
                // node. PdmKey is therefore set to the cached item's id only afterwards; reversing
                // these two lines would leave the old key. The returned AutonameResult gives the
                // caller the generated number and file name.
                PdmStatusString = "NEW_IN_TRANSACTION";

                PdmKey = GetPdmObject().InternalItem.getID();

                return AutonameValue;
            }
        }

        /// <summary>
        /// Logs every entry of a custom method result, then splits LogLines and UserLines on '|'.
        /// Log lines go only to the log; user lines go to the log and also become information
        /// messages. Example: UserLines "a|b" adds the two messages "a" and "b". A null dictionary
        /// does nothing.
        /// </summary>
        private void ProcessCustomMethodOutputInfo(ArasUtil ArasUtilObj, IDictionary<string, string> CustomMethodResultDict)
        {
            if (CustomMethodResultDict != null)
            {
                _Log.WriteLine("PdmNodeForSync.ProcessCustomMethodOutputInfo -> after custom method:", true);
                foreach (KeyValuePair<string, string> kvp in CustomMethodResultDict)
                {
                    _Log.WriteLine("'" + kvp.Key + "' / '" + kvp.Value + "'", true);
                }

                string LogLinesAttr = "LogLines";
                if (CustomMethodResultDict.ContainsKey(LogLinesAttr))
                {
                    string LogLinesValueStr = CustomMethodResultDict[LogLinesAttr];
                    _Log.WriteLine("PdmNodeForSync.ProcessCustomMethodOutputInfo -> LogLinesValueStr:'" + LogLinesValueStr + "'", true);
                    if (!ArasUtilObj.IsNullOrEmpty(LogLinesValueStr))
                    {
                        string[] SingleLogLines = LogLinesValueStr.Split('|');
                        foreach (string SingleLogLine in SingleLogLines)
                        {
                            _Log.WriteLine(SingleLogLine, true);
                        }
                    }
                }

                string UserLinesAttr = "UserLines";
                if (CustomMethodResultDict.ContainsKey(UserLinesAttr))
                {
                    string UserLinesValueStr = CustomMethodResultDict[UserLinesAttr];
                    _Log.WriteLine("PdmNodeForSync.ProcessCustomMethodOutputInfo -> UserLinesValueStr:'" + UserLinesValueStr + "'", true);
                    if (!ArasUtilObj.IsNullOrEmpty(UserLinesValueStr))
                    {
                        string[] SingleUserLines = UserLinesValueStr.Split('|');
                        foreach (string SingleUserLine in SingleUserLines)
                        {
                            _Log.WriteLine(SingleUserLine, true);
                            _UserMessages.Add(new UserMessage(SingleUserLine, MessageType.Information));

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets the archive content file name to the archive root part number plus ".xml", so
        /// "4711" gives "4711.xml". When the root part number attribute is absent, the literal
        /// "&lt;null&gt;" is used, giving "&lt;null&gt;.xml". An existing content file name is
        /// always replaced.
        /// </summary>
        private void SetArchiveContentFileName(IDictionary<string, string> Attributes)
        {
            string ArchiveRootPartNumber = _PdmSessionInfoObj.GetArchiveRootPartNumberAttr();
            string ArchiveRootPartNumberVal = "<null>";
            if(Attributes.ContainsKey(ArchiveRootPartNumber))
            {
                ArchiveRootPartNumberVal = Attributes[ArchiveRootPartNumber];
            }
            string ArchiveContentFileName = _PdmSessionInfoObj.GetArchiveContentFileNameAttr();
            string ArchiveContentFileNameVal = "<null>";
            if (Attributes.ContainsKey(ArchiveContentFileName))
            {
                ArchiveContentFileNameVal = Attributes[ArchiveContentFileName];
            }

            _Log.WriteLine("PdmNodeForSync.SetArchiveContentFileName -> archive root part number:'" + ArchiveRootPartNumber + "'/'" + ArchiveRootPartNumberVal + "', content file name:'" + ArchiveContentFileName + "'/'" + ArchiveContentFileNameVal + "'", true);

            _Log.WriteLine("PdmNodeForSync.SetArchiveContentFileName -> setting ContentFileNameAttrValue to '" + ArchiveRootPartNumberVal + ".xml'", true);
            if (Attributes.ContainsKey(ArchiveContentFileName))
            {
                Attributes[ArchiveContentFileName] = ArchiveRootPartNumberVal + ".xml";
            }
            else
            {
                Attributes.Add(ArchiveContentFileName, ArchiveRootPartNumberVal + ".xml");
            }
        }



        /// <summary>
        /// Copies every non-null value into Attributes, overwriting existing keys. Null values
        /// neither add nor clear a key. The changes happen in place on the dictionary passed in.
        /// </summary>
        private void AddAttributes(ref IDictionary<string, string> Attributes, IDictionary<string, string> ItemAttributes)
        {
            foreach (KeyValuePair<string, string> kvp in ItemAttributes)
            {
                string Key = kvp.Key;
                string Value = kvp.Value;

                if (Value != null)
                {
                    if (Attributes.ContainsKey(Key))
                    {
                        Attributes[Key] = Value;
                    }
                    else
                    {
                        Attributes.Add(Key, Value);
                    }
                }
            }
        }

        /// <summary>
        /// Creates the next generation of this node's cached item. The sequence is: unlock, record
        /// the old structure relation ids, create the generation, link or record its CAD structure
        /// relations, clear file and version properties, then register the result in
        /// NewlyCreatedPdmObjs, NewlyCreatedPdmRels and RefCadFileNodes and make it the cached
        /// object. PsnNode may be null; it only affects logging and the CAD file name.
        /// </summary>
        public void CreateNewVersion(PsnNodeForSync PsnNode, ref List<PdmObject> NewlyCreatedPdmObjs, ref IDictionary<String, PdmRelation> NewlyCreatedPdmRels, ref HashSet<RefCadFileNodeForSync> RefCadFileNodes, ref TempFileWriter Log, IDictionary<string, string> CadDocDialogAttributes)
        {
            PdmObject ExistingPdmItem = GetPdmObject();

            if (PsnNode != null)
            {
                _Log.WriteLine("PdmNodeForSync.CreateNewVersion of '" + PsnNode.CadPartNumber + "'", true);
            }
            else
            {
                _Log.WriteLine("PdmNodeForSync.CreateNewVersion of PDM object '" + ExistingPdmItem.GetIdentifyingName(true) + "'", true);
            }

            _Log.WriteLine("PdmNodeForSync.CreateNewVersion -> ExistingPdmItem (before creating new generation): '" + ExistingPdmItem.GetIdentifyingName(true) + " / gen " + ExistingPdmItem.GetPdmAttrVal("generation") + " / " + ExistingPdmItem.GetPdmAttrVal("id") + "'", true);

            // Unlock (otherwise we won't be able to create a new version)
            ExistingPdmItem.Unlock();

            // Extra attributes for the new generation are set only for CAD documents that have a
            // CreateNewGenAtUpdate custom attribute, whatever its value, while flexible item info
            // is switched on. The claimed-new-generation attribute then gets "1"; otherwise null
            // is passed.
            IDictionary<string, string> bonusAttributes = null;

            // Custom attribute
            if (ExistingPdmItem.IsCadDoc() && _CustomAttrDict != null && _CustomAttrDict.ContainsKey("CreateNewGenAtUpdate") && _PdmSessionInfoObj.FlexibleItemInfoIsSwitchedOn())
            {
                bonusAttributes = new Dictionary<string, string>();
                bonusAttributes.Add(_PdmSessionInfoObj.GetClaimedIsNewGenAttr(), "1");
            }

            // The old relation ids must be read before CreateNewGeneration.
            // AddPwbSupersedesProperty uses this map to find, for each relation of the new
            // generation, the old relation it supersedes.
            IDictionary<string, string> ExistingRelationIds = this.GetStructureRelationIds(ExistingPdmItem);

            // Create new generation
            ExistingPdmItem = ExistingPdmItem.CreateNewGeneration(bonusAttributes);

            _Log.WriteLine("PdmNodeForSync.CreateNewVersion -> ExistingPdmItem (after creating new generation): '" + ExistingPdmItem.GetIdentifyingName(true) + " / gen " + ExistingPdmItem.GetPdmAttrVal("generation") + " / " + ExistingPdmItem.GetPdmAttrVal("id") + "'", true);

            if (ExistingPdmItem.IsCadDoc())
            {
                // With CAD instances, each stored structure relation of the new generation gets
                // PwbSupersedes, is recorded with its instance names and is basic-locked unless
                // the user already holds the lock. Any exception in this block is only logged, and
                // the method continues with the relations handled so far.
                if (GetSessionInfo().UseCadInstance())
                {
                    try
                    {
                        ExpandUtil ExpandUtilObj = new ExpandUtil(new ArasUtil(GetSessionInfo()));

                        string ExistingPdmItemInfoStr = "'" + ExistingPdmItem.GetIdentifyingName(true) + "'/'" + ExistingPdmItem.GetPdmAttrVal("generation") + "'/'" + ExistingPdmItem.InternalItem.getID() + "'";
                        foreach (PdmRelation PdmRel in ExistingPdmItem.ExpandStoredDocStrucRels())
                        {
                            _Log.WriteLine("PdmNodeForSync.CreateNewVersion -> not deleting existing CAD Structure relation: " + PdmRel.GetRelatedObjectsInfoString(false), true);

                            // Connect to existing structure to preserve link to CAD instance data
                            AddPwbSupersedesProperty(PdmRel, ExistingRelationIds);

                            SaveCurrentRelForPdmObj(ExpandUtilObj, ExistingPdmItemInfoStr, PdmRel, ExistingPdmItem, NewlyCreatedPdmRels);

                            // Get an event when adding Item properties
                            if (!PdmRel.IsLockedByUser())
                            {
                                PdmRel.BasicLock();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _Log.WriteLine("PdmNodeForSync.CreateNewVersion -> caught exception: '" + ex.Message + "'", true);
                        _Log.WriteLine(ex.StackTrace, true);
                    }
                }
                else
                {
                    // Without CAD instances, stored relations are only recorded in
                    // NewlyCreatedPdmRels by id, replacing an entry with the same id.
                    foreach (PdmRelation PdmRel in ExistingPdmItem.ExpandStoredDocStrucRels())
                    {
                        _Log.WriteLine("PdmNodeForSync.CreateNewVersion -> (MoveSingleQtyCadStructureRel) not deleting CAD Structure relation: " + PdmRel.GetRelatedObjectsInfoString(false), true);

                        if (NewlyCreatedPdmRels.ContainsKey(PdmRel.InternalItem.getID()))
                        {
                            NewlyCreatedPdmRels[PdmRel.InternalItem.getID()] = PdmRel;
                        }
                        else
                        {
                            NewlyCreatedPdmRels.Add(PdmRel.InternalItem.getID(), PdmRel);
                        }
                    }
                }
            }

            // Remove file names and version from new generation
            Item InternalItem = ExistingPdmItem.InternalItem;
            // The new generation starts without native or viewable files and with version "0". The
            // update is applied and the wrapper refreshed so that its cached values match the
            // stored item.
            InternalItem.setProperty(GetSessionInfo().GetNativeFileAttribute(), "");
            InternalItem.setProperty(GetSessionInfo().GetViewableFileAttribute(), "");
            InternalItem.setProperty("version", "0");
            InternalItem.apply("update");

            ExistingPdmItem.Refresh();

            // Replacing the cache makes GetPdmObject, used for PdmKey at the end, return the new
            // generation.
            ReplacePdmObject(ref ExistingPdmItem);

            if (PsnNode != null)
            {
                ExistingPdmItem.FilenameOfCad = PsnNode.CadFileName;
                _Log.WriteLine("PdmNodeForSync.CreateNewVersion -> set PdmObject.FilenameOfCad from PsnNode.CadFileName:'" + ExistingPdmItem.FilenameOfCad + "'", true);
            }

            _Log.WriteLine("PdmNodeForSync.CreateNewVersion -> ExistingPdmItem (after processing): '" + ExistingPdmItem.GetIdentifyingName(true) + " / gen " + ExistingPdmItem.GetPdmAttrVal("generation") + " / " + ExistingPdmItem.GetPdmAttrVal("id") + "'", true);

            NewlyCreatedPdmObjs.Add(ExistingPdmItem);

            // Unlike CreatePdmNode, a referenced CAD file node is added here whether or not
            // PsnNode is null.
            RefCadFileNodeForSync RefCadFileNodeObj = new RefCadFileNodeForSync(PsnNode, this, _ResponseFunctionXmlElement, _UserMessages, _Log, _PdmSessionInfoObj);
            RefCadFileNodes.Add(RefCadFileNodeObj);

            string BomPartNumberAttr = _PdmSessionInfoObj.GetBomPartNumberAttr();
            string ItemNr = _ExistingPdmObject.GetPdmAttrVal(BomPartNumberAttr);
            _UserMessages.Add(new UserMessage("Created new version for '" + PdmClass + "' with name '" + ItemNr + "'.", MessageType.Information));

            // PdmKey takes the id of the new generation. The status is left unchanged, so no key
            // reload overwrites it.
            PdmKey = GetPdmObject().InternalItem.getID();
        }

        /// <summary>
        /// Records the relation by id in NewlyCreatedPdmRels, preloads its data and maps each of
        /// its local instance names to it in the object's AsSavedInstancesOfNewGeneration. When two
        /// relations share an instance name, the later one replaces the earlier one and the
        /// replacement is logged.
        /// </summary>
        private void SaveCurrentRelForPdmObj(ExpandUtil ExpandUtilObj, string ExistingPdmItemInfoStr, PdmRelation CurrentPdmRel, PdmObject ExistingPdmItem, IDictionary<String, PdmRelation> NewlyCreatedPdmRels)
        {
            if(NewlyCreatedPdmRels.ContainsKey(CurrentPdmRel.InternalItem.getID()))
            {
                NewlyCreatedPdmRels[CurrentPdmRel.InternalItem.getID()] = CurrentPdmRel;
            }
            else
            {
                NewlyCreatedPdmRels.Add(CurrentPdmRel.InternalItem.getID(), CurrentPdmRel);
            }

            ExpandUtilObj.PreLoadData(_Innovator, _PdmSessionInfoObj, CurrentPdmRel);
            var PdmRelInstanceNames = CurrentPdmRel.GetLocalInstancenames();

            _Log.WriteLine("PdmNodeForSync.SaveCurrentRelForPdmObj -> PdmRelInstanceNames.Count:" + PdmRelInstanceNames.Count.ToString(), true);
            foreach (string Instance in PdmRelInstanceNames)
            {
                _Log.WriteLine("PdmNodeForSync.SaveCurrentRelForPdmObj -> saving instance:'" + Instance + "' in data structure for object '" + ExistingPdmItemInfoStr + "'", true);

                if (!ExistingPdmItem.AsSavedInstancesOfNewGeneration.ContainsKey(Instance))
                {
                    ExistingPdmItem.AsSavedInstancesOfNewGeneration.Add(Instance, CurrentPdmRel);
                }
                else
                {
                    PdmRelation ExistingPdmRel = ExistingPdmItem.AsSavedInstancesOfNewGeneration[Instance];
                    string ExistingPdmRelInfo = "'" + ExistingPdmRel.GetIdentifyingName() + "/" + ExistingPdmRel.GetPdmAttrVal("id") + "'";
                    string NewPdmRelInfo = "'" + CurrentPdmRel.GetIdentifyingName() + "/" + CurrentPdmRel.GetPdmAttrVal("id") + "'";
                    _Log.WriteLine("PdmNodeForSync.SaveCurrentRelForPdmObj -> entry '" + Instance + "' already exists, replacing it ('" + ExistingPdmRelInfo + "' -> " + NewPdmRelInfo + ") .", true);
                    ExistingPdmItem.AsSavedInstancesOfNewGeneration[Instance] = CurrentPdmRel;
                }
            }
        }

        /// <summary>
        /// Adds a referenced CAD file node for PsnNode unless a node with the same part number is
        /// already in the set. The search is linear and compares part numbers case-sensitively. A
        /// null PsnNode adds nothing.
        /// </summary>
        public void GetRefFileNode(PsnNodeForSync PsnNode, ref HashSet<RefCadFileNodeForSync> RefCadFileNodes)
        {
            if (PsnNode != null)
            {
                Boolean PsnNodeAlreadyExists = false;

                foreach (RefCadFileNodeForSync RefCadFileNodeForSyncObj in RefCadFileNodes)
                {
                    if (RefCadFileNodeForSyncObj.PdmNodePartNumber == PsnNode.CadPartNumber)
                    {
                        PsnNodeAlreadyExists = true;
                        break;
                    }
                }
                if (!PsnNodeAlreadyExists)
                {
                    RefCadFileNodeForSync RefCadFileNodeObj = new RefCadFileNodeForSync(PsnNode, this, _ResponseFunctionXmlElement, _UserMessages, _Log, _PdmSessionInfoObj);
                    RefCadFileNodes.Add(RefCadFileNodeObj);
                }
            }
        }

        /// <summary>
        /// Looks for an existing item by part number. Without a custom standard-part method, it
        /// runs a plain get on the main class, optionally filtered by classification. Otherwise it
        /// calls the custom method with part number, classification (empty when none), the node's
        /// CAD attribute dictionaries as items and the active configuration name. The custom path
        /// reads PsnNode, so it needs a node there.
        /// </summary>
        internal bool QueryExistingItem(PsnNodeForSync PsnNode, string PartNumber, string classification = null)
        {
            Item ExistingStdPart;

            string PartNumberAttr = _PdmSessionInfoObj.GetBomPartNumberAttr();

            XmlDocument XmlDocumentObj;
            string CustomMethodName = _PdmSessionInfoObj.CustomMethod_GetStandardPart();
            if (string.IsNullOrEmpty(CustomMethodName))
            {
                string MainClass = "";
                string SubClass = "";
                PdmNodeUtil PdmNodeUtilObj = new PdmNodeUtil();
                PdmNodeUtilObj.GetPdmClassInformation(PdmClass, ref MainClass, ref SubClass);

                string ItemType = MainClass;
                Item QryItem = _Innovator.newItem(ItemType, "get");
                QryItem.setProperty(PartNumberAttr, PartNumber);
                if (classification != null)
                {
                    QryItem.setProperty("classification", classification);
                }
                ExistingStdPart = QryItem.apply();
            }
            else
            {
                ArasUtil ArasUtilObj = new ArasUtil(_PdmSessionInfoObj, _Log);
                Item QryItem = ArasUtilObj.CreateMethodItem(CustomMethodName);
                QryItem.setProperty("PartNumber", PartNumber);
                if (classification != null)
                {
                    QryItem.setProperty("Classification", classification);
                }
                else
                {
                    QryItem.setProperty("Classification", "");
                }
                if (PsnNode.CadStdAttrs != null)
                {
                    Item CadStdAttrsItem = ArasUtilObj.DialogAttrsDictionaryToItem(_Innovator, PsnNode.CadStdAttrs);
                    QryItem.setPropertyItem("CadStdAttrs", CadStdAttrsItem);
                }
                if (PsnNode.UserDefCadAttrs != null)
                {
                    Item UserDefCadAttrsItem = ArasUtilObj.DialogAttrsDictionaryToItem(_Innovator, PsnNode.UserDefCadAttrs);
                    QryItem.setPropertyItem("UserDefCadAttrs", UserDefCadAttrsItem);
                }

                QryItem.setProperty(_PdmSessionInfoObj.PwbConfigurationItemNameStr, _PdmSessionInfoObj.SessionInfoDataObj.ActiveConfigurationObj.Name);

                ExistingStdPart = QryItem.apply();
            }

            // A null or error result, which includes finding no match, counts as not found and
            // leaves the node unchanged. On success the item becomes the cached object and is
            // written into the response element. The status then becomes NEW_IN_TRANSACTION, and
            // PdmKey is set to the found id after the status reload.
            if (ExistingStdPart == null || ExistingStdPart.isError())
            {
                _Log.WriteLine("PdmNodeForSync.QueryExistingStandardPart -> did not find standard part '" + PartNumber + "'", true);
                return false;
            }
            else
            {
                _Log.WriteLine("PdmNodeForSync.QueryExistingStandardPart -> found standard part '" + PartNumber + "'", true);
                XmlDocumentObj = _ResponseFunctionXmlElement.OwnerDocument;
                _ExistingPdmObject = new PdmObject(_Innovator, GetSessionInfo(), ref ExistingStdPart, ref _Log);
                PdmNodeResponseBuilder.XmlResponseFactory ResponseFactoryObj = new PdmNodeResponseBuilder.XmlResponseFactory(_Innovator, _PdmSessionInfoObj, _Log, XmlDocumentObj);
                ResponseFactoryObj.GetXmlElement((PdmNode)_ExistingPdmObject, ref _ResponseFunctionXmlElement);
                PdmStatusString = "NEW_IN_TRANSACTION";
                PdmKey = _ExistingPdmObject.InternalItem.getID();
                return true;
            }
        }

        /// <summary>
        /// Adopts an item the caller already has, in the same way as a successful
        /// QueryExistingItem. A null or error item returns false and leaves the node unchanged.
        /// </summary>
        internal bool GetPdmNodeForExistingItem(Item ExistingPdmItem)
        {
            if (ExistingPdmItem == null || ExistingPdmItem.isError())
            {
                _Log.WriteLine("PdmNodeForSync.GetPdmNodeForExistingItem -> ExistingPdmItem = null ", true);                
                return false;
            }
            XmlDocument XmlDocumentObj;
            XmlDocumentObj = _ResponseFunctionXmlElement.OwnerDocument;
            _ExistingPdmObject = new PdmObject(_Innovator, GetSessionInfo(), ref ExistingPdmItem, ref _Log);
            PdmNodeResponseBuilder.XmlResponseFactory ResponseFactoryObj = new PdmNodeResponseBuilder.XmlResponseFactory(_Innovator, _PdmSessionInfoObj, _Log, XmlDocumentObj);
            ResponseFactoryObj.GetXmlElement((PdmNode)_ExistingPdmObject, ref _ResponseFunctionXmlElement);
            PdmStatusString = "NEW_IN_TRANSACTION";
            PdmKey = _ExistingPdmObject.InternalItem.getID();
            return true;
        }

        /// <summary>
        /// Expands the part node's object over the part-to-CAD-document relation. It adopts the
        /// first related document whose class is not the configured drawing type, writing both that
        /// document and its relation into the response. If expansion fails or only drawings are
        /// related, nothing changes. The CATDrawingType entry is read with the indexer, so it is
        /// expected to be present.
        /// </summary>
        internal void ExpandExistingDocument(PdmNodeForSync PartPdmNode)
        {
            PdmTree PdmTreeObj = new PdmTree(_Innovator, _PdmSessionInfoObj, PartPdmNode.GetPdmObject(), ref _Log);
            string RelationClass = _PdmSessionInfoObj.GetPartToCadDocRelation();
            string ErrorString = "";
            if (PdmTreeObj.Expand(RelationClass, true, "", ref ErrorString))
            {
                ICollection<PdmRelation> PdmRelations = PdmTreeObj.GetRelations();
                // Get class of CAD drawing type
                string CatiaDrawingClass = _PdmSessionInfoObj.GetSessionInfoDictionary()["CATDrawingType"];
                foreach (PdmRelation PdmRelationObj in PdmRelations)
                {
                    PdmObject ExistingPdmDocObj = PdmRelationObj.GetTargetPdmObject();
                    if (ExistingPdmDocObj.GetPdmClass() != CatiaDrawingClass)
                    {
                        XmlDocument XmlDocumentObj = _ResponseFunctionXmlElement.OwnerDocument;
                        PdmNodeResponseBuilder.XmlResponseFactory ResponseFactoryObj = new PdmNodeResponseBuilder.XmlResponseFactory(_Innovator, _PdmSessionInfoObj, _Log, XmlDocumentObj);
                        ResponseFactoryObj.GetXmlElement((PdmNode)ExistingPdmDocObj, ref _ResponseFunctionXmlElement);
                        _ExistingPdmObject = ExistingPdmDocObj;
                        PdmStatusString = "NEW_IN_TRANSACTION";
                        PdmKey = _ExistingPdmObject.InternalItem.getID();
                        ResponseFactoryObj.GetXmlElement((PdmNode)PdmRelationObj, ref _ResponseFunctionXmlElement);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the response element named after XmlTag, with status, class and info attributes.
        /// When PdmKey is set, a child under pdmNodePath carries the class and the key. That key
        /// may be replaced by an instance relation id for newly created relations.
        /// </summary>
        public XmlElement GetResponseXmlElement(string InstanceName, IDictionary<String, PdmRelation> NewlyCreatedRelations)
        {
            // Start
            XmlElement PdmNodeResponseXmlElement = _ResponseXmlDocument.CreateElement(XmlTag);

            ArasUtil ArasUtilObj = new ArasUtil(_PdmSessionInfoObj);

            // Status
            PdmNodeResponseXmlElement.SetAttribute("pdmStatus", _PdmStatusString);
            PdmNodeResponseXmlElement.SetAttribute("pdmClass", PdmClass);
            PdmNodeResponseXmlElement.SetAttribute("pdmInfo", PdmInfo);

            // A null PdmKey omits the attribute block. An empty one still writes it, with the
            // fallback id from _PdmNode when that node is available.
            if (PdmKey != null)
            {
                XmlElement PdmNodeResponseAttributesXmlElement = _ResponseXmlDocument.CreateElement(pdmNodePath);
                PdmNodeResponseXmlElement.AppendChild(PdmNodeResponseAttributesXmlElement);

                AddPdmAttribute(GetSessionInfo().GetClassAttribute(), PdmClass, ref PdmNodeResponseAttributesXmlElement);

                string ObjectId = PdmKey;

                if (ArasUtilObj.IsNullOrEmpty(ObjectId) && _PdmNode != null && _PdmNode.InternalItem != null)
                {
                    ObjectId = _PdmNode.InternalItem.getID();
                }
                if (!ArasUtilObj.IsNullOrEmpty(InstanceName))
                {
                    // NewlyCreatedRelations is keyed by relation id, so this applies only when the
                    // key is such an id and an instance name is given. With separate instance
                    // relations, the id of that instance's relation is written instead. Example:
                    // key "R7" and instance "Bolt.1" write the id stored for "Bolt.1" in R7's
                    // InstanceRelationDict.
                    if (NewlyCreatedRelations.ContainsKey(ObjectId))
                    {
                        PdmRelation NewlyCreatedRelation = NewlyCreatedRelations[ObjectId];
                        // Substitute existing relation with new relation
                        if (_PdmSessionInfoObj.UseSeparateRelationsForInstances(NewlyCreatedRelation.GetPdmMainClass()))
                        {
                            Item InstanceRel = NewlyCreatedRelation.InstanceRelationDict[InstanceName];
                            ArasUtilObj.CheckItem(InstanceRel);
                            ObjectId = InstanceRel.getID();
                        }
                    }
                }

                AddPdmAttribute(GetSessionInfo().GetKeyAttribute(), ObjectId, ref PdmNodeResponseAttributesXmlElement);
            }
 
            return PdmNodeResponseXmlElement;
        }

        /// <summary>
        /// Collects PSN node values that the session mapping sends to PDM and splits them by
        /// referenced type into part and CAD document dictionaries. Part number, definition,
        /// nomenclature, description reference and revision each have a comma-separated list of
        /// mapping values. User-defined properties pair names and display names by position. Any
        /// exception is logged and swallowed, leaving what was collected so far.
        /// </summary>
        public void GetMappedAttributes(PsnNodeForSync PsnNode, out IDictionary<string, string> AttributesForPart, out IDictionary<string, string> AttributesForCadDoc)
        {
            AttributesForPart = new Dictionary<string, string>();
            AttributesForCadDoc = new Dictionary<string, string>();

            try
            {
                if (PsnNode == null)
                {
                    _Log.WriteLine("PdmNodeForSync.GetMappedAttributes -> PsnNode == null -> returning", true);
                    return;
                }

                {
                    // Part number
                    string SessionInfoEnvPartNumberAttr = GetSessionInfo().GetEnvPartNumberAttribute();
                    if (GetSessionInfo().SessionInfoContainsAttr(SessionInfoEnvPartNumberAttr))
                    {
                        string[] MappedEnvPartNumberAttrs = GetSessionInfo().GetSessionInfoAttribute(SessionInfoEnvPartNumberAttr).Split(',');

                        foreach (string MappedEnvPartNumberAttr in MappedEnvPartNumberAttrs)
                        {
                            // Part number mappings are taken only when the direction is exactly
                            // "CadToPdm". The other attributes below accept every direction except
                            // "PdmToCad", including an empty one.
                            if (GetSessionInfo().GetAttrUpdateDirectionFromValue(MappedEnvPartNumberAttr) == "CadToPdm")
                            {
                                string MappedAttrName = GetSessionInfo().GetMappedAttrNameFromValue(MappedEnvPartNumberAttr);
                                string ReferencedType = GetSessionInfo().GetReferencedTypeFromValue(MappedEnvPartNumberAttr);

                                AddToAttrDictionary(MappedAttrName, PsnNode.CadPartNumber, ReferencedType, ref AttributesForPart, ref AttributesForCadDoc);
                            }
                        }
                    }

                    // description
                    string SessionInfoDefinitonAttr = GetSessionInfo().GetDefinitionAttr();
                    if (GetSessionInfo().SessionInfoContainsAttr(SessionInfoDefinitonAttr))
                    {
                        string[] MappedDefinitonAttrs = GetSessionInfo().GetSessionInfoAttribute(SessionInfoDefinitonAttr).Split(',');

                        foreach (string MappedDefinitonAttr in MappedDefinitonAttrs)
                        {
                            if (GetSessionInfo().GetAttrUpdateDirectionFromValue(MappedDefinitonAttr) != "PdmToCad")
                            {
                                string MappedAttrName = GetSessionInfo().GetMappedAttrNameFromValue(MappedDefinitonAttr);
                                string ReferencedType = GetSessionInfo().GetReferencedTypeFromValue(MappedDefinitonAttr);

                                AddToAttrDictionary(MappedAttrName, PsnNode.CadDefinition, ReferencedType, ref AttributesForPart, ref AttributesForCadDoc);
                            }
                        }
                    }

                    // nomenclature
                    string SessionInfoNomenclatureAttr = GetSessionInfo().GetNomenclatureAttr();
                    if (GetSessionInfo().SessionInfoContainsAttr(SessionInfoNomenclatureAttr))
                    {
                        string[] MappedNomenclatureAttrs = GetSessionInfo().GetSessionInfoAttribute(SessionInfoNomenclatureAttr).Split(',');

                        foreach (string MappedNomenclatureAttr in MappedNomenclatureAttrs)
                        {
                            if (GetSessionInfo().GetAttrUpdateDirectionFromValue(MappedNomenclatureAttr) != "PdmToCad")
                            {
                                string MappedAttrName = GetSessionInfo().GetMappedAttrNameFromValue(MappedNomenclatureAttr);
                                string ReferencedType = GetSessionInfo().GetReferencedTypeFromValue(MappedNomenclatureAttr);

                                AddToAttrDictionary(MappedAttrName, PsnNode.CadNomenclature, ReferencedType, ref AttributesForPart, ref AttributesForCadDoc);
                            }
                        }
                    }

                    // description-reference
                    string SessionInfoDescReferenceAttr = GetSessionInfo().GetDescriptionReferenceAttr();
                    if (GetSessionInfo().SessionInfoContainsAttr(SessionInfoDescReferenceAttr))
                    {
                        string[] MappedDescReferenceAttrs = GetSessionInfo().GetSessionInfoAttribute(SessionInfoDescReferenceAttr).Split(',');

                        foreach (string MappedDescReferenceAttr in MappedDescReferenceAttrs)
                        {
                            if (GetSessionInfo().GetAttrUpdateDirectionFromValue(MappedDescReferenceAttr) != "PdmToCad")
                            {
                                string MappedAttrName = GetSessionInfo().GetMappedAttrNameFromValue(MappedDescReferenceAttr);
                                string ReferencedType = GetSessionInfo().GetReferencedTypeFromValue(MappedDescReferenceAttr);

                                AddToAttrDictionary(MappedAttrName, PsnNode.CadDescriptionReference, ReferencedType, ref AttributesForPart, ref AttributesForCadDoc);
                            }
                        }
                    }

                    // revision
                    string SessionInfoRevision = GetSessionInfo().GetRevisionAttr();
                    if (GetSessionInfo().SessionInfoContainsAttr(SessionInfoRevision))
                    {
                        string[] MappedRevisionAttrs = GetSessionInfo().GetSessionInfoAttribute(SessionInfoRevision).Split(',');

                        foreach (string MappedRevisionAttr in MappedRevisionAttrs)
                        {
                            if (GetSessionInfo().GetAttrUpdateDirectionFromValue(MappedRevisionAttr) != "PdmToCad")
                            {
                                string MappedAttrName = GetSessionInfo().GetMappedAttrNameFromValue(MappedRevisionAttr);
                                string ReferencedType = GetSessionInfo().GetReferencedTypeFromValue(MappedRevisionAttr);

                                AddToAttrDictionary(MappedAttrName, PsnNode.CadRevision, ReferencedType, ref AttributesForPart, ref AttributesForCadDoc);
                            }
                        }
                    }

                    // user-defined properties
                    if (GetSessionInfo().SessionInfoContainsAttr(GetSessionInfo().GetUDPNamesAttribute()))
                    {
                        string[] UDPFilenames = GetSessionInfo().GetSessionInfoAttribute(GetSessionInfo().GetUDPNamesAttribute()).Split(',');

                        if (GetSessionInfo().SessionInfoContainsAttr(GetSessionInfo().GetUDPDisplayNamesAttribute()))
                        {   
                            string[] UDPDisplayNames = GetSessionInfo().GetSessionInfoAttribute(GetSessionInfo().GetUDPDisplayNamesAttribute()).Split(',');

                            // Names and display names are paired by position: the display name
                            // looks up the node's user-defined value, and the name becomes the PDM
                            // attribute. Example: names "u1,u2" and display names "Weight,Color"
                            // map UserDefCadAttrs["Color"] to "u2". A shorter display-name list
                            // raises an index exception, which ends collection through the catch
                            // below.
                            for (int i = 0; i < UDPFilenames.Length; i++)
                            {
                                string UDPFilename = UDPFilenames[i];
                                string UDPDisplayName = UDPDisplayNames[i];
                                
                                if (GetSessionInfo().GetAttrUpdateDirection(UDPFilename) != "PdmToCad")
                                {
                                    if (PsnNode.UserDefCadAttrs.ContainsKey(UDPDisplayName))
                                    { 
                                        string ReferencedType = GetSessionInfo().GetReferencedType(UDPFilename);

                                        AddToAttrDictionary(UDPFilename, PsnNode.UserDefCadAttrs[UDPDisplayName], ReferencedType, ref AttributesForPart, ref AttributesForCadDoc);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _Log.WriteLine("PdmNodeForSync.GetMappedAttributes -> '" + ex.Message + "'", true);
                _Log.WriteLine(ex.StackTrace, true);
            }
        }
        /// <summary>
        /// Values whose referenced type is exactly "Part" go to the part dictionary; all others,
        /// including an empty type, go to the CAD document dictionary. The first value for a name
        /// wins, and later ones are logged and ignored.
        /// </summary>
        private void AddToAttrDictionary(string AttrName, string AttrValue, string ReferencedType, ref IDictionary<string, string> AttributesForPart, ref IDictionary<string, string> AttributesForCadDoc)
        {
            _Log.WriteLine("PdmNodeForSync.AddToAttrDictionary -> '" + AttrName + "'/'" + AttrValue + "' - '" + ReferencedType + "'", true);
            if (ReferencedType == "Part")
            {
                if (AttributesForPart.ContainsKey(AttrName))
                {
                    _Log.WriteLine("PdmNodeForSync.AddToAttrDictionary (Part) -> '" + AttrName + "' was already added, ignoring it.", true);
                }
                else
                {
                    AttributesForPart.Add(AttrName, AttrValue);
                }
            }
            else
            {
                if (AttributesForCadDoc.ContainsKey(AttrName))
                {
                    _Log.WriteLine("PdmNodeForSync.AddToAttrDictionary (File) -> '" + AttrName + "' was already added, ignoring it.", true);
                }
                else
                { 
                    AttributesForCadDoc.Add(AttrName, AttrValue);
                }
            }
        }

        /// <summary>
        /// Maps the text to the enum and reloads PdmKey for every status except NOT_IN_PDM, which
        /// keeps the current key. The text must match exactly in upper case. Anything else throws
        /// PwbInternalSrvExc, with _PdmStatusString already holding the rejected value.
        /// </summary>
        private void UpdatePdmStatusEnum()
        {
            switch (_PdmStatusString)
            {
                case "NOT_IN_PDM":
                    {
                        _PdmStatus = PdmStatus.NOT_IN_PDM;
                        break;
                    }
                case "NEW_IN_TRANSACTION":
                    {
                        _PdmStatus = PdmStatus.NEW_IN_TRANSACTION;
                        UpdatePdmKey();
                        break;
                    }
                case "EXISTING":
                    {
                        _PdmStatus = PdmStatus.EXISTING;
                        UpdatePdmKey();
                        break;
                    }
                case "TO_BE_DELETED":
                    {
                        _PdmStatus = PdmStatus.TO_BE_DELETED;
                        UpdatePdmKey();
                        break;
                    }
                case "TO_BE_MOVED":
                    {
                        _PdmStatus = PdmStatus.TO_BE_MOVED;
                        UpdatePdmKey();
                        break;
                    }
                default:
                    {
                        throw new PwbInternalSrvExc("PdmNodeForSync.UpdatePdmStatusEnum -> _PdmStatusString has invalid value '" + _PdmStatusString + "'");
                    }
            }
        }

        /// <summary>
        /// Inverse of UpdatePdmStatusEnum, with the same key reload for every status except
        /// NOT_IN_PDM. An enum value outside the five handled cases throws PwbInternalSrvExc.
        /// </summary>
        private void UpdatePdmStatusString()
        {
            switch (_PdmStatus)
            {
                case PdmStatus.NOT_IN_PDM:
                    {
                        _PdmStatusString = "NOT_IN_PDM";
                        break;
                    }
                case PdmStatus.NEW_IN_TRANSACTION:
                    {
                        _PdmStatusString = "NEW_IN_TRANSACTION";
                        UpdatePdmKey();
                        break;
                    }
                case PdmStatus.EXISTING:
                    {
                        _PdmStatusString = "EXISTING";
                        UpdatePdmKey();
                        break;
                    }
                case PdmStatus.TO_BE_DELETED:
                    {
                        _PdmStatusString = "TO_BE_DELETED";
                        UpdatePdmKey();
                        break;
                    }
                case PdmStatus.TO_BE_MOVED:
                    {
                        _PdmStatusString = "TO_BE_MOVED";
                        UpdatePdmKey();
                        break;
                    }
                default:
                    {
                        throw new PwbInternalSrvExc("PdmNodeForSync.UpdatePdmStatusString -> _PdmStatus has invalid value '" + _PdmStatus.ToString() + "'");
                    }
            }
        }

        /// <summary>
        /// Takes the key from the request's OBID attribute when a request element exists, otherwise
        /// from _PdmNode's item id, and throws when neither exists. Because every status change
        /// except NOT_IN_PDM calls this, methods that adopt a new item set PdmKey only after
        /// changing the status.
        /// </summary>
        private void UpdatePdmKey()
        {
            if (_RequestNodeXmlElement != null)
            {
                XmlUtil XmlUtilObj = new XmlUtil();
                PdmKey = XmlUtilObj.GetNodeValueByXPath(_RequestNodeXmlElement, pdmNodePath + @"/" + @"a[@name=""OBID""]");
            }
            else
            {
                if (_PdmNode == null)
                {
                    throw new PwbInternalSrvExc("PdmNodeForSync.UpdatePdmKey -> _PdmNode == null !");
                }
                PdmKey = _PdmNode.InternalItem.getID();
            }
        }

        /// <summary>
        /// Returns true for "true". For "check", it follows the CreateNewGenAtUpdate custom
        /// attribute, read case-insensitively as "true" or "false". Every other case returns false:
        /// no dictionary, no entry, an unrecognised attribute value, or any other input string.
        /// </summary>
        public bool GetCreateNewVersionValue(string CreateNewVersionStr)
        {
            _Log.WriteLine("PdmNodeForSync.GetCreateNewVersionValue -> CreateNewVersionStr:'" + CreateNewVersionStr + "'", true);

            bool DefaultResult = false;

            if (CreateNewVersionStr.ToLower() == "true")
            {
                return true;
            }
            else if (CreateNewVersionStr.ToLower() == "check")
            {
                // Result: set Version to 'A' and update file attribute without changing the Generation
                string CreateNewGenAtUpdateAttr = "CreateNewGenAtUpdate";
                if (_CustomAttrDict != null && _CustomAttrDict.ContainsKey(CreateNewGenAtUpdateAttr)) // this should be true, because we card can only be checked in without a new version if it exists
                {
                    string CreateNewGenAttrVal = _CustomAttrDict[CreateNewGenAtUpdateAttr];
                    if (CreateNewGenAttrVal.ToLower() == "true")
                    {
                        return true;
                    }
                    else if (CreateNewGenAttrVal.ToLower() == "false")
                    {
                        return false;
                    }
                    else
                    {
                        _Log.WriteLine("PdmNodeForSync.GetCreateNewVersionValue -> CreateNewGenAttrVal from _CustomAttrDict:'" + CreateNewGenAttrVal + "' -> returning default value.", true);
                        return DefaultResult;
                    }
                }
                else
                { 
                    _Log.WriteLine("PdmNodeForSync.GetCreateNewVersionValue -> no CreateNewGenAttrVal from _CustomAttrDict-> returning default value.", true);
                    return DefaultResult;
                }
            }
            else
            {
                _Log.WriteLine("BaseSynchNode.GetCreateNewVersionValue -> CreateNewVersionStr has invalid value:'" + CreateNewVersionStr + "' -> returning default value.", true);
                return DefaultResult;
            }
        }

        /// <summary>
        /// Maps sub class plus the related item's config_id to the relation id; sub class "S" with
        /// config_id "C9" gives key "SC9". Keys must be unique among the stored relations, because
        /// Dictionary.Add rejects duplicates.
        /// </summary>
        private IDictionary<string,string> GetStructureRelationIds(PdmObject ExistingPdmItem)
        {
            var StoredRelations = ExistingPdmItem.ExpandStoredDocStrucRels();
            var Result = new Dictionary<string, string>();
            foreach (var rel in StoredRelations)
            {
                var relId = rel.InternalItem.getID();
                string MainClass = null;
                string SubClass = null;                
                rel.GetPdmClassInformation(ref MainClass, ref SubClass);
                string RelatedConfigId = rel.GetTargetPdmObject().InternalItem.getProperty("config_id");
                Result.Add(SubClass + RelatedConfigId, relId);
            }
            return Result;
        }

        /// <summary>
        /// Builds the same sub class plus config_id key for a relation of the new generation. When
        /// an old relation with that key exists, its id is stored in PwbSupersedes; otherwise the
        /// property is left as it was.
        /// </summary>
        private void AddPwbSupersedesProperty(PdmRelation rel, IDictionary<string, string> ExistingRelationIds)
        {
            string MainClass = null;
            string SubClass = null;
            rel.GetPdmClassInformation(ref MainClass, ref SubClass);
            var RelatedConfigId = rel.GetTargetPdmObject().InternalItem.getProperty("config_id");
            string PreviousId = null;
            ExistingRelationIds.TryGetValue(SubClass + RelatedConfigId, out PreviousId);
            if (PreviousId != null)
            {
                rel.PwbSupersedes = PreviousId;
            }
        }
    }
}

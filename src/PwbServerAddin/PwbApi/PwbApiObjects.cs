/*
 * Wraps data that reaches the server add-in from a dialog call and from PDM expand results into
 * small objects for callers. GeneralDlgInfo copies a fixed set of properties from the calling
 * method item into a dictionary once, in its constructor, and parses the optional UDP XML string
 * then, so later reads never go back to the item. It also holds input items and item lists that
 * callers store and fetch by enum name. Obj and Rel wrap the ExpandResult object and relation
 * types, check at construction that an underlying item exists, and hand out new Obj wrappers for
 * related items. TableContent and CadLink are plain holders.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Aras.IOM;
using PdmActions;
using PdmObj = PwbServerAddin.Base.ExpandResult.Obj;
using PdmRel = PwbServerAddin.Base.ExpandResult.Rel;

namespace PwbServerAddin.PwbApi
{
    /// <summary>
    /// Rows keep insertion order and may repeat a row name; each row pairs a name with its
    /// column-to-value dictionary. ColumnNames and NlsValueColumns stay null until their setters
    /// run, and the setters keep the given list itself, so later changes to that list show through
    /// here.
    /// </summary>
    public class TableContent
    {
        public DlgOrdinal CorrespondingDialog;
        public List<string> ColumnNames;
        public List<string> NlsValueColumns;
        public bool ShowRowNames = true;
        public List<Tuple<string, Dictionary<string, string>>> Rows = new List<Tuple<string, Dictionary<string, string>>>();

        /// <summary>
        /// Set only by the constructor and read back through GetName; there is no setter.
        /// </summary>
        private string _tableName;

        public TableContent(string name)
        {
            _tableName = name;
        }

        public void SetColumnNames(List<string> columnNames)
        {
            ColumnNames = columnNames;
        }

        public void SetNlsValueColumns(List<string> nlsValueColumns)
        {
            NlsValueColumns = nlsValueColumns;
        }

        public void AddRow(string rowName, Dictionary<string, string> rowValues)
        {
            Rows.Add(new Tuple<string, Dictionary<string, string>>(rowName, rowValues));
        }

        public string GetName()
        {
            return _tableName;
        }
    }

    /// <summary>
    /// This contains all the "general" data that was passed with the "CallingMethodItem" in a structured manner.
    /// It has all information that the "actualparameters" node of a dialog has.
    /// It also has a dictionary with input items.
    /// </summary>
    public class GeneralDlgInfo
    {
        /// <summary>
        /// Also the name of the calling item's property from which the constructor reads the dialog
        /// context, so this one string serves both callers and that lookup.
        /// </summary>
        public static string CtxDynDlgServerStr { get { return "Ctx-DynDlg-Server"; } }

        // "actualparameters" content:
        private readonly string CadFileTypeKey = "CadFileType";
        private readonly string ContextKey = "Context";
        private readonly string ContextProductKey = "ContextProduct";
        private readonly string ContextProductIdKey = "ContextProductId";

        private readonly string OriginatedFromCadKey = "OriginatedFromCad";
        private readonly string OriginatedFromPartKey = "OriginatedFromPart";
        private readonly string CadDescriptionReferenceKey = "CadDescriptionReference";
        private readonly string CadFileNameKey = "CadFileName";
        private readonly string CadPartNumberKey = "CadPartNumber";
        private readonly string CadComponentNameKey = "CadComponentName";
        private readonly string CadNomenclatureKey = "CadNomenclature";
        private readonly string CadDefKey = "CadDefinition";
        private readonly string CadUdpKey = "CadUDP";
        private readonly string CadPsnSpecTypeKey = "CadPsnSpecType";
        private readonly string CadRevisionKey = "CadRevision";
        private readonly string IsBomKey = "IsBom";

        /// <summary>
        /// Built once in the constructor and never changed afterwards; every public getter reads
        /// from here through GetActualParametersValueByKey.
        /// </summary>
        private readonly Dictionary<string, string> _actualParametersDictionary;
        /// <summary>
        /// Root element of the parsed CadUDP XML, or null when the calling item had no CadUDP value
        /// or an empty one; the UDP methods then return an empty list or null.
        /// </summary>
        private readonly XmlElement _udpElement;
        /// <summary>
        /// Keyed by the ToString name of an InputItem value, so each input type holds at most one
        /// item and a later set replaces the earlier one.
        /// </summary>
        private readonly IDictionary<string, Item> _cadClientDialogInputItems = new Dictionary<string, Item>();
        /// <summary>
        /// Same scheme as the single items, keyed by the ToString name of an InputItemList value.
        /// </summary>
        private readonly IDictionary<string, List<Item>> _cadClientDialogInputItemLists = new Dictionary<string, List<Item>>();
        private readonly XmlUtils _xmlHelperObj = new XmlUtils();

        public GeneralDlgInfo(Item CallingMethodItem)
        {
            // The values are the strings getProperty returned at construction time; later changes
            // to the calling item do not reach this dictionary.
            _actualParametersDictionary = new Dictionary<string, string>
            {
                [CadFileTypeKey] = CallingMethodItem.getProperty("Dlg-MainFileType"),
                [ContextKey] = CallingMethodItem.getProperty(GeneralDlgInfo.CtxDynDlgServerStr),
                [ContextProductKey] = CallingMethodItem.getProperty("ContextProduct"),
                [ContextProductIdKey] = CallingMethodItem.getProperty("ContextProductId"),

                [OriginatedFromCadKey] = CallingMethodItem.getProperty("OriginatedFromCad"),
                [OriginatedFromPartKey] = CallingMethodItem.getProperty("OriginatedFromPart"),
                [CadDescriptionReferenceKey] = CallingMethodItem.getProperty("CadDescriptionReference"),
                [CadFileNameKey] = CallingMethodItem.getProperty("CadFileName"),
                [CadPartNumberKey] = CallingMethodItem.getProperty("CadPartNumber"),
                [CadComponentNameKey] = CallingMethodItem.getProperty("CadComponentName"),
                [CadNomenclatureKey] = CallingMethodItem.getProperty("CadNomenclature"),
                [CadDefKey] = CallingMethodItem.getProperty("CadDefinition"),
                [CadPsnSpecTypeKey] = CallingMethodItem.getProperty("CadPsnSpecType"),
                [CadRevisionKey] = CallingMethodItem.getProperty("CadRevision"),
                [IsBomKey] = CallingMethodItem.getProperty("IsBom"),
            };

            // The UDP XML is parsed here, once; a non-empty string that is not well-formed XML
            // makes LoadXml throw an XmlException, so the constructor fails.
            String UdpStr = CallingMethodItem.getProperty("CadUDP");
            if (!string.IsNullOrEmpty(UdpStr))
            {
                XmlDocument UdpDoc = new XmlDocument();
                UdpDoc.LoadXml(UdpStr);
                _udpElement = UdpDoc.DocumentElement;
            }
        }

        public string CadFileType
        {
            get { return GetActualParametersValueByKey(CadFileTypeKey); }
        }

        public DlgContext Context
        {
            get
            {
                // The non-ignoreCase overload is used, so matching is case-sensitive; an empty
                // string or any text TryParse cannot parse yields DlgContext.Invalid instead of an
                // exception.
                if (Enum.TryParse(GetActualParametersValueByKey(ContextKey), out DlgContext outContext) == false)
                {
                    outContext = DlgContext.Invalid;
                }
                return outContext;
            }
        }

        public string ContextProduct
        {
            get { return GetActualParametersValueByKey(ContextProductKey); }
        }

        public string ContextProductId
        {
            get { return GetActualParametersValueByKey(ContextProductIdKey); }
        }


        public string OriginatedFromCad
        {
            get { return GetActualParametersValueByKey(OriginatedFromCadKey); }
        }

        public string OriginatedFromPart
        {
            get { return GetActualParametersValueByKey(OriginatedFromPartKey); }
        }

        public string CadDescriptionReference
        {
            get { return GetActualParametersValueByKey(CadDescriptionReferenceKey); }
        }

        public string CadFileName
        {
            get { return GetActualParametersValueByKey(CadFileNameKey); }
        }

        public string CadPartNumber
        {
            get { return GetActualParametersValueByKey(CadPartNumberKey); }
        }

        public string CadComponentName
        {
            get { return GetActualParametersValueByKey(CadComponentNameKey); }
        }

        public string CadNomenclature
        {
            get { return GetActualParametersValueByKey(CadNomenclatureKey); }
        }

        public string CadDefinition
        {
            get { return GetActualParametersValueByKey(CadDefKey); }
        }

        public string CadUDP
        {
            get { return GetActualParametersValueByKey(CadUdpKey); }
        }

        public string CadPsnSpecType
        {
            get { return GetActualParametersValueByKey(CadPsnSpecTypeKey); }
        }

        public string CadRevision
        {
            get { return GetActualParametersValueByKey(CadRevisionKey); }
        }

        public string IsBom
        {
            get { return GetActualParametersValueByKey(IsBomKey); }
        }

        /// <summary>
        /// Collects the name attribute of each udp child element; with no UDP XML the result is an
        /// empty list, and a udp element without a name attribute adds an empty string, since
        /// GetAttribute returns empty for a missing attribute.
        /// </summary>
        public IList<string> GetUdpNames()
        {
            List<string> udpNames = new List<string>();
            if (_udpElement != null)
            {
                foreach (XmlElement currentUdpElem in _xmlHelperObj.FindChildElements(_udpElement, "udp"))
                {
                    udpNames.Add(currentUdpElem.GetAttribute("name"));
                }
            }
            return udpNames;
        }

        /// <summary>
        /// Returns null both when no UDP XML was passed and when the lookup finds no udp element
        /// for the name; if it finds several, the first one's inner text is returned.
        /// </summary>
        public string GetUdpValue(string name)
        {
            if (_udpElement == null) { return null; }

            // get node by certain name
            IList<XmlElement> udpElements = _xmlHelperObj.FindChildElements(_udpElement, "udp", "name", name);
            if ((udpElements == null) || (udpElements.Count == 0)) { return null; }

            return udpElements[0].InnerText;
        }

        /// <summary>
        /// Adds the item under the enum's name or overwrites an existing entry, so setting the same
        /// type twice keeps only the second item.
        /// </summary>
        public void SetDialogInputItem(InputItem inputItemType, Item item)
        {
            if (_cadClientDialogInputItems.ContainsKey(inputItemType.ToString()) == false)
            {
                _cadClientDialogInputItems.Add(inputItemType.ToString(), item);
            }
            else
            {
                _cadClientDialogInputItems[inputItemType.ToString()] = item;
            }
        }

        /// <summary>
        /// Returns null when nothing was stored for this input type.
        /// </summary>
        public Item GetDialogInputItem(InputItem inputItemType)
        {
            if (_cadClientDialogInputItems.ContainsKey(inputItemType.ToString()))
            {
                return _cadClientDialogInputItems[inputItemType.ToString()];
            }
            return null;
        }

        public void SetDialogInputItemList(InputItemList inputItemListType, List<Item> itemList)
        {
            if (_cadClientDialogInputItemLists.ContainsKey(inputItemListType.ToString()) == false)
            {
                _cadClientDialogInputItemLists.Add(inputItemListType.ToString(), itemList);
            }
            else
            {
                _cadClientDialogInputItemLists[inputItemListType.ToString()] = itemList;
            }
        }

        /// <summary>
        /// Unlike GetDialogInputItem, a missing entry yields a new empty list that is not stored,
        /// so adding to it registers nothing; a stored list is returned itself, so changes to it
        /// are seen by later callers.
        /// </summary>
        public List<Item> GetDialogInputItemList(InputItemList inputItemListType)
        {
            if (_cadClientDialogInputItemLists.ContainsKey(inputItemListType.ToString()))
            {
                return _cadClientDialogInputItemLists[inputItemListType.ToString()];
            }
            return new List<Item>();
        }

        /// <summary>
        /// Falls back to an empty string rather than null for a key absent from the dictionary; a
        /// present key returns whatever getProperty gave at construction.
        /// </summary>
        private string GetActualParametersValueByKey(string key)
        {
            if (_actualParametersDictionary.ContainsKey(key))
            {
                return _actualParametersDictionary[key];
            }
            return "";
        }
    }

    /// <summary>
    /// Plain holder with three settable strings; nothing in this class fills or checks them.
    /// </summary>
    public class CadLink
    {
        public string Type { get; set; }

        public string CadId { get; set; }

        public string CadType { get; set; }
    }

    /// <summary>
    /// Wraps an ExpandResult object and forwards every member to it; construction guarantees the
    /// wrapped object and its item are not null.
    /// </summary>
    public class Obj
    {
        private PdmObj _PdmObj;

        public Obj(Item ItemObj)
        {
            InitObj(new PdmObj(ItemObj));
        }

        public Obj(PdmObj PdmObj)
        {
            InitObj(PdmObj);
        }

        /// <summary>
        /// Both constructors end here, so every Obj is checked the same way: a null wrapper or one
        /// without an item throws PwbException, which lets the forwarding members skip null checks.
        /// The parameter shares the field's name, hence the this. prefix.
        /// </summary>
        private void InitObj(PdmObj _PdmObj)
        {
            this._PdmObj = _PdmObj;
            if (this._PdmObj == null) { throw new PwbArasCommon.PwbException("PwbServerAddin.PwbApi.Obj.Obj -> _PdmObj == null !", ""); }
            if (this._PdmObj.GetItem() == null) { throw new PwbArasCommon.PwbException("PwbServerAddin.PwbApi.Obj.Obj -> _PdmObj.GetItem() == null !", ""); }
        }

        public string GetStringInfo(String AttrName = "")
        {
            return _PdmObj.GetStringInfo(AttrName);
        }

        public Dictionary<string, string> GetAttrs(HashSet<string> AttrNames)
        {
            return _PdmObj.GetAttrs(AttrNames);
        }

        public Dictionary<string, string> Attr
        {
            get { return _PdmObj.Attr; }
        }

        public Item GetItem()
        {
            return _PdmObj.GetItem();
        }
    }

    /// <summary>
    /// Wraps an ExpandResult relation; its Obj getters build a new wrapper on each call rather than
    /// caching one.
    /// </summary>
    public class Rel
    {
        private Dictionary<string, Dictionary<string, string>> _instanceRelDict;
        private readonly PdmRel _PdmRel;

        /// <summary>
        /// The new expression always yields an object, so only the wrapped relation item is checked
        /// here; the other constructor also checks the wrapper itself.
        /// </summary>
        public Rel(Item RelItem)
        {
            _PdmRel = new PdmRel(RelItem);
            if (_PdmRel.RelItem == null) { throw new PwbArasCommon.PwbException("PwbServerAddin.PwbApi.Rel.Rel (2) -> _PdmRel.RelItem == null !", ""); }
        }

        public Rel(PdmRel PdmRel)
        {
            _PdmRel = PdmRel;
            if (_PdmRel == null) { throw new PwbArasCommon.PwbException("PwbServerAddin.PwbApi.Rel.Rel -> _PdmRel == null !", ""); }
            if (_PdmRel.RelItem == null) { throw new PwbArasCommon.PwbException("PwbServerAddin.PwbApi.Rel.Rel -> _PdmRel.RelItem == null !", ""); }
        }

        public Dictionary<string, string> Attr
        {
            get { return _PdmRel.Attr; }
        }

        public string GetStringInfo(string AttrName = "", string RightObjAttrName = "")
        {
            return _PdmRel.GetStringInfo(AttrName, RightObjAttrName);
        }

        public Item GetRelItem()
        {
            return _PdmRel.RelItem;
        }

        /// <summary>
        /// Builds a new Obj around the right-hand item on each call, or returns null when there is
        /// none; the Obj constructor still throws if the new wrapper reports no item.
        /// </summary>
        public Obj GetRightObj()
        {
            if (_PdmRel.RightObjItem != null)
            {
                return new Obj(new PdmObj(_PdmRel.RightObjItem));
            }
            return null;
        }

        /// <summary>
        /// Same pattern as GetRightObj, for the left-hand item.
        /// </summary>
        public Obj GetLeftObj()
        {
            if (_PdmRel.LeftObjItem != null)
            {
                return new Obj(new PdmObj(_PdmRel.LeftObjItem));
            }
            return null;
        }

        /// <summary>
        /// Same pattern again, for the relation's RelevantCadForPart item.
        /// </summary>
        public Obj GetRelevantCadForPart()
        {
            if (_PdmRel.RelevantCadForPart != null)
            {
                return new Obj(new PdmObj(_PdmRel.RelevantCadForPart));
            }
            return null;
        }

        /// <summary>
        /// Built on first access and cached: each key of the wrapped relation's InstanceRelDict
        /// maps to that relation's Attr dictionary, and the result stays empty when the source is
        /// null. Entries added to the source after the first read never appear here.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> InstanceRelDict
        {
            get
            {
                if (_instanceRelDict == null)
                {
                    _instanceRelDict = new Dictionary<String, Dictionary<String, String>>();
                    if (_PdmRel.InstanceRelDict != null)
                    {
                        foreach (KeyValuePair<string, PdmRel> ComponentIdPdmRelTupel in _PdmRel.InstanceRelDict)
                        {
                            _instanceRelDict.Add(ComponentIdPdmRelTupel.Key, ComponentIdPdmRelTupel.Value.Attr);
                        }
                    }
                }
                return _instanceRelDict;
            }
        }
    }
}

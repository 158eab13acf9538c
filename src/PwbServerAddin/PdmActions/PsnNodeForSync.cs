/*
 * Builds an in-memory view of one CAD structure node from a sync request element and renders part
 * of it back as response XML. The constructor finds the properties child element, reads named "a"
 * entries into fields, parses brace-delimited user-defined name and value lists into a dictionary,
 * collects four special properties, reads the node's modified and activated attributes, and then
 * copies the standard values into a second dictionary. GetResponseXmlElement later writes eight of
 * those values into a new psnNode element created by the response document. The request element,
 * session info, response element and log are inherited fields from NodeForSync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Aras.IOM;
using PwbServerAddin.Base;
using PwbServerAddin.Base.Exceptions;
using PwbArasCommon;


namespace PwbServerAddin.PdmActions
{
    /// <summary>
    /// The dictionaries are filled once in the constructor from the field values at that moment. A
    /// later setter call changes the field and what GetResponseXmlElement writes, but not
    /// CadStdAttrs.
    /// </summary>
    internal class PsnNodeForSync : NodeForSync
    {
        #region Fields
        private string _CadPartNumber;
        private string _CadNomenclature;
        private string _CadDefinition;
        private string _CadDescriptionReference;
        private string _CadRevision;

        private string _OriginatedFromCad;
        private string _OriginatedFromPart;
        private string _ContextProduct;
        private string _ContextProductId;
        private string _CadIsBomNode;

        private string _CadArchiveRootPartNumber;
        private string _CadArchiveContentFileName;
        private bool _IsModified;
        private bool _IsActivated;

        /// <summary>
        /// Keyed by the system attribute names from the request. The first occurrence of a
        /// duplicate name wins.
        /// </summary>
        private IDictionary<string, string> _UserDefCadAttrs = new Dictionary<string, string>();
        /// <summary>
        /// Keys are the session-configured attribute names plus the fixed literal keys added at the
        /// end of the constructor.
        /// </summary>
        private IDictionary<string, string> _CadStdAttrs = new Dictionary<string, string>();
        private IDictionary<string, string> _SpecialCadProperties = new Dictionary<string, string>();
        #endregion Fields

        /// <summary>
        /// The base constructor runs first and must already have set _RequestNodeXmlElement and
        /// _Log, because this body reads both.
        /// </summary>
        public PsnNodeForSync(XmlElement RequestPsnNodeXmlElement, Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj, ref XmlElement ResponseFunctionXmlElement, ref List<UserMessage> UserMessages, ref TempFileWriter Log)
            : base(RequestPsnNodeXmlElement, InnovatorObj, PdmSessionInfoObj, ref ResponseFunctionXmlElement, ref UserMessages, ref Log)
        {
            // exctract cad properties from request:
            XmlUtil MyXmlUtil = new XmlUtil();
            // Only the first matching child is used. Without one the node cannot be built, and the
            // constructor throws PwbInternalSrvExc.
            XmlElement CadPropsXmlELem = MyXmlUtil.GetFirstChildXmlElement(_RequestNodeXmlElement, PdmSessionInfoObj.GetPropertiesTag());
            if (CadPropsXmlELem == null)
            {
                throw new PwbInternalSrvExc("PsnNodeForSync -> Child element '" + PdmSessionInfoObj.GetPropertiesTag() + "' not found in request!");
            }
            // Each value is found as an "a" child whose name attribute equals the configured name.
            // The name is inserted verbatim between double quotes in the XPath.
            _CadPartNumber = MyXmlUtil.GetNodeValueByXPath(CadPropsXmlELem, "a[@name=\"" + PdmSessionInfoObj.GetEnvPartNumberAttribute() + "\"]");
            _CadRevision = MyXmlUtil.GetNodeValueByXPath(CadPropsXmlELem, "a[@name=\"" + PdmSessionInfoObj.GetRevisionAttr() + "\"]");
            _CadNomenclature = MyXmlUtil.GetNodeValueByXPath(CadPropsXmlELem, "a[@name=\"" + PdmSessionInfoObj.GetNomenclatureAttr() + "\"]");
            _CadDefinition = MyXmlUtil.GetNodeValueByXPath(CadPropsXmlELem, "a[@name=\"" + PdmSessionInfoObj.GetDefinitionAttr() + "\"]");
            _CadDescriptionReference = MyXmlUtil.GetNodeValueByXPath(CadPropsXmlELem, "a[@name=\"" + PdmSessionInfoObj.GetDescriptionReferenceAttr() + "\"]");
            // Get custom*-properties:
            string UDPDisplayNamesStr = MyXmlUtil.GetNodeValueByXPath(CadPropsXmlELem, "a[@name=\"" + PdmSessionInfoObj.GetUDPDisplayNamesAttribute() + "\"]");
            // The three raw strings are parsed together. If any of them is null, or if the name
            // and value counts differ, no user-defined attribute is stored.
            string UDPNamesStr = MyXmlUtil.GetNodeValueByXPath(CadPropsXmlELem, "a[@name=\"" + PdmSessionInfoObj.GetUDPNamesAttribute() + "\"]");
            string UDPValsStr = MyXmlUtil.GetNodeValueByXPath(CadPropsXmlELem, "a[@name=\"" + PdmSessionInfoObj.GetUDPValuesAttribute() + "\"]");
            GetUserDefinedAttributesFromXml(UDPDisplayNamesStr, UDPNamesStr, UDPValsStr);

            // CadFileName has no backing field. It is set here before it is copied into
            // _CadStdAttrs below.
            CadFileName = MyXmlUtil.GetNodeValueByXPath(CadPropsXmlELem, "a[@name=\"" + PdmSessionInfoObj.GetFileNamePwbAttr() + "\"]");
            // These four lookups use fixed literal names instead of session-configured ones.
            _OriginatedFromCad = MyXmlUtil.GetNodeValueByXPath(CadPropsXmlELem, "a[@name=\"OriginatedFromCad\"]");
            _OriginatedFromPart = MyXmlUtil.GetNodeValueByXPath(CadPropsXmlELem, "a[@name=\"OriginatedFromPart\"]");
            _ContextProduct = MyXmlUtil.GetNodeValueByXPath(CadPropsXmlELem, "a[@name=\"ContextProduct\"]");
            _ContextProductId = MyXmlUtil.GetNodeValueByXPath(CadPropsXmlELem, "a[@name=\"ContextProductId\"]");
            // The request key comes from the ArchiveRootPartNumber property. GetResponseXmlElement
            // writes under GetArchiveRootPartNumberAttr() instead.
            CadArchiveRootPartNumber = MyXmlUtil.GetNodeValueByXPath(CadPropsXmlELem, "a[@name=\"" + PdmSessionInfoObj.ArchiveRootPartNumber + "\"]");
            CadArchiveContentFileName = MyXmlUtil.GetNodeValueByXPath(CadPropsXmlELem, "a[@name=\"" + PdmSessionInfoObj.ArchiveContentFileName + "\"]");
            // Kept as the raw string and not parsed to a bool.
            CadIsBomNode = MyXmlUtil.GetNodeValueByXPath(CadPropsXmlELem, "a[@name=\"CadIsBomNode\"]");

            // ContextProduct and ContextProductId are read again here, so they end up both in
            // _SpecialCadProperties and in _CadStdAttrs.
            AddSpecialCadProperty(MyXmlUtil, CadPropsXmlELem, "CadComponentName");
            AddSpecialCadProperty(MyXmlUtil, CadPropsXmlELem, "CadPsnSpecType");
            AddSpecialCadProperty(MyXmlUtil, CadPropsXmlELem, "ContextProduct");
            AddSpecialCadProperty(MyXmlUtil, CadPropsXmlELem, "ContextProductId");

            _Log.WriteLine("PsnNodeForSync.PsnNodeForSync -> CadArchiveRootPartNumber:'" + CadArchiveRootPartNumber + "', CadArchiveContentFileName:'" + CadArchiveContentFileName + "'", true);

            // extract 'modified' and 'activated' attribute values:
            string IsModifiedStr = RequestPsnNodeXmlElement.GetAttribute("modified");
            _Log.WriteLine("PsnNodeForSync.PsnNodeForSync -> IsModifiedStr: '" + IsModifiedStr + "'", true);
            // Anything other than case-insensitive "true" gives false. That includes a missing
            // attribute, because GetAttribute then returns an empty string.
            if (IsModifiedStr.ToLower() == "true")
            { _IsModified = true; }
            else
            { _IsModified = false; }

            string IsActivatedStr = RequestPsnNodeXmlElement.GetAttribute("activated");
            _Log.WriteLine("PsnNodeForSync.PsnNodeForSync -> IsActivatedStr: '" + IsActivatedStr + "'", true);
            // The default is the reverse of modified: only "false" deactivates the node, and a
            // missing attribute leaves it activated.
            if (IsActivatedStr.ToLower() == "false")
            { IsActivated = false; }
            else
            { IsActivated = true; }

            // add standard properties to cad dict:
            _CadStdAttrs.Add(PdmSessionInfoObj.GetEnvPartNumberAttribute(), CadPartNumber);
            // Dictionary.Add throws ArgumentException if two configured names coincide with each
            // other or with the literal keys below. Null values are allowed.
            _CadStdAttrs.Add(PdmSessionInfoObj.GetRevisionAttr(), CadRevision);
            _CadStdAttrs.Add(PdmSessionInfoObj.GetNomenclatureAttr(), CadNomenclature);
            _CadStdAttrs.Add(PdmSessionInfoObj.GetDefinitionAttr(), CadDefinition);
            _CadStdAttrs.Add(PdmSessionInfoObj.GetDescriptionReferenceAttr(), CadDescriptionReference);
            _CadStdAttrs.Add(PdmSessionInfoObj.GetFileNamePwbAttr(), CadFileName);
            _CadStdAttrs.Add("OriginatedFromCad", _OriginatedFromCad);
            _CadStdAttrs.Add("OriginatedFromPart", _OriginatedFromPart);
            _CadStdAttrs.Add("ContextProduct", _ContextProduct);
            _CadStdAttrs.Add("ContextProductId", _ContextProductId);
            _CadStdAttrs.Add("CadIsBomNode", CadIsBomNode);
        }

        /// <summary>
        /// Searches for the property named SpecialPropertyName in the CAD properties under the ChildNode CadPropsXmlElem.
        /// If found, it adds it to the _SpecialCadProperties dictionary.
        /// </summary>
        /// <param name="XmlUtilObj"></param>
        /// <param name="CadPropsXmlElem">Parent ChildNode</param>
        /// <param name="SpecialPropertyName"></param>
        private void AddSpecialCadProperty(XmlUtil XmlUtilObj, XmlElement CadPropsXmlElem, string SpecialPropertyName)
        {
            // The result is stored under its name whatever the lookup returns, so every name
            // passed in gets an entry.
            string Val = XmlUtilObj.GetNodeValueByXPath(CadPropsXmlElem, "a[@name=\"" + SpecialPropertyName + "\"]");
            // Add throws ArgumentException if the same name is passed twice. The constructor
            // passes four distinct names.
            _SpecialCadProperties.Add(SpecialPropertyName, Val);
        }

        #region Properties
        public string CadPartNumber
        { get { return _CadPartNumber; } set { _CadPartNumber = value; } }

        public string CadNomenclature
        { get { return _CadNomenclature; } set { _CadNomenclature = value; } }

        public string CadDefinition
        { get { return _CadDefinition; } set { _CadDefinition = value; } }

        public string CadDescriptionReference
        { get { return _CadDescriptionReference; } set { _CadDescriptionReference = value; } }

        public string CadRevision
        { get { return _CadRevision; } set { _CadRevision = value; } }

        /// <summary>
        /// Returns the live dictionary, so a caller that modifies it changes this node's state.
        /// </summary>
        public IDictionary<string, string> CadStdAttrs
        { get { return _CadStdAttrs; } }

        public IDictionary<string, string> UserDefCadAttrs
        { get { return _UserDefCadAttrs; } }

        public IDictionary<string, string> SpecialCadProperties
        { get { return _SpecialCadProperties; } }

        public string CadFileName
        { get; set; }

        public string CadArchiveRootPartNumber
        { get { return _CadArchiveRootPartNumber; } set { _CadArchiveRootPartNumber = value; } }

        public string CadArchiveContentFileName
        { get { return _CadArchiveContentFileName; } set { _CadArchiveContentFileName = value; } }

        public string CadIsBomNode
        { get { return _CadIsBomNode; } set { _CadIsBomNode = value; } }

        /// <summary>
        /// Modified flag, regarding changes in property grid.
        /// </summary>
        public bool IsModified
        { get { return _IsModified; } set { _IsModified = value; } }

        /// <summary>
        /// If set to false, this psn's corresponding part item will be ignored by the synchronization.
        /// </summary>
        public bool IsActivated
        { get { return _IsActivated; } set { _IsActivated = value; } }
        #endregion Properties

        /// <summary>
        /// Each call creates a new element but does not attach it, so the caller must append it.
        /// User-defined, special, originated, context and BOM values are not echoed.
        /// </summary>
        public XmlElement GetResponseXmlElement()
        {
            // Elements are created by the response document because a node from another document
            // cannot be appended into that tree.
            XmlDocument OwnerDoc = _ResponseFunctionXmlElement.OwnerDocument;
            XmlElement PsnNode = OwnerDoc.CreateElement("psnNode");
            XmlElement PropertiesElement = OwnerDoc.CreateElement(_PdmSessionInfoObj.GetPropertiesTag());
            PsnNode.AppendChild(PropertiesElement);

            AddPdmAttribute(_PdmSessionInfoObj.GetEnvPartNumberAttribute(), _CadPartNumber, ref PropertiesElement);
            AddPdmAttribute(_PdmSessionInfoObj.GetNomenclatureAttr(), _CadNomenclature, ref PropertiesElement);
            AddPdmAttribute(_PdmSessionInfoObj.GetDefinitionAttr(), _CadDefinition, ref PropertiesElement);
            AddPdmAttribute(_PdmSessionInfoObj.GetDescriptionReferenceAttr(), _CadDescriptionReference, ref PropertiesElement);
            AddPdmAttribute(_PdmSessionInfoObj.GetRevisionAttr(), _CadRevision, ref PropertiesElement);
            AddPdmAttribute(_PdmSessionInfoObj.GetFileNamePwbAttr(), CadFileName, ref PropertiesElement);
            AddPdmAttribute(_PdmSessionInfoObj.GetArchiveRootPartNumberAttr(), CadArchiveRootPartNumber, ref PropertiesElement);
            AddPdmAttribute(_PdmSessionInfoObj.GetArchiveContentFileNameAttr(), CadArchiveContentFileName, ref PropertiesElement);
            return PsnNode;
        }

        /// <summary>
        /// Method to split and store pardlist attributes to user defined attributes dictionary.
        /// </summary>
        /// <param name="UserDefAttrDisplayNames">List natural attributes names</param>
        /// <param name="UserDefAttrNames">List of system attribute names</param>
        /// <param name="UserDefAttrValues">The list of CAD values to the individual attributes</param>
        private void GetUserDefinedAttributesFromXml(string UserDefAttrDisplayNames, string UserDefAttrNames, string UserDefAttrValues) {
            // All three lists must be present. The display names are checked for null but not
            // otherwise used.
            if (UserDefAttrDisplayNames == null)
                return;
            if (UserDefAttrNames == null)
                return;
            if (UserDefAttrValues == null)
                return;

            // Example: "{A}{B}{C}" loses its leading braces to give "A}{B}{C". It then loses its
            // trailing braces to give "A}{B}{C". Each "}{" becomes NUL, so the split gives [A, B,
            // C]. An empty string yields one empty entry.
            UserDefAttrNames = UserDefAttrNames.TrimStart(new char[] { '{' });
            UserDefAttrNames = UserDefAttrNames.TrimEnd(new char[] { '}' });
            UserDefAttrNames = UserDefAttrNames.Replace("}{", "\0");

            UserDefAttrValues = UserDefAttrValues.TrimStart(new char[] { '{' });
            UserDefAttrValues = UserDefAttrValues.TrimEnd(new char[] { '}' });
            // A NUL already inside a value would also act as a separator and shift the name and
            // value pairing.
            UserDefAttrValues = UserDefAttrValues.Replace("}{", "\0");

            string[] UserDefAttrNamesArray = UserDefAttrNames.Split('\0');
            string[] UserDefAttrValuesArray = UserDefAttrValues.Split('\0');
            // On a count mismatch the whole set is dropped after logging, and no partial pairing
            // is stored.
            if (UserDefAttrNamesArray.Length != UserDefAttrValuesArray.Length) {
                _Log.WriteLine("PsnNodeForSync.GetUserDefinedAttributesFromXml -> array lengths not equal: '" + UserDefAttrNamesArray.Length.ToString() + "'/'" + UserDefAttrValuesArray.Length.ToString() + "'!", true);
                return;
            }

            // Names and values are paired by position.
            for (int i = 0; i < UserDefAttrNamesArray.Length; i = i + 1) {
                string AttrName = UserDefAttrNamesArray[i];
                string AttrValue = UserDefAttrValuesArray[i];

                // Ensure unique user defined attribute name:
                if (_UserDefCadAttrs.ContainsKey(AttrName)) {
                    _Log.WriteLine("PsnNodeForSync.GetUserDefinedAttributesFromXml -> attribute '" + AttrName + "' already exists, ignoring it.", true);
                    continue;
                }

                _UserDefCadAttrs.Add(AttrName, AttrValue);
            }
        }
    }
}

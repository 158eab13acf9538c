using System;
using System.Collections.Generic;
using System.Text;

using Aras.IOM;

using System.Xml;

using PwbServerAddin.Base;
using PwbServerAddin.Base.Exceptions;
using PwbArasCommon;
using System.Globalization;

namespace PwbServerAddin.Base
{
    /// <summary>
    /// Base for server-side wrappers around one Aras item; subclasses supply deletion, attribute
    /// updates, the XML setup and the type-specific attributes and flags.
    /// </summary>
    internal abstract class PdmNode
    {
        // Aras innovator IOM object
        protected Innovator _Innovator;

        // special session object based on data from a scheduled method
        protected PdmSessionInfo _PdmSessionInfo;

        // the underlying Aras item
        private Item _Item;

        // log wrapper object
        protected TempFileWriter _Log;

        // the base XML tag that will be used
        protected string _MainXmlTag;

        // this contains all the PDM object attributes as given by the calling PDM system
        protected IDictionary<string, PdmAttrValue> _PdmAttrDict;

        // this contains all the information given back as "PWB_Info" XML node
        protected IDictionary<string, KeyValuePair<string, string>> _PwbInfoAttrHashtable;

        // contains the CAD system relevant PDM class
        protected string _PdmClass = string.Empty;

        // contains the CAD system relevant PDM main class
        protected string _PdmMainClass = string.Empty;

        // contains the CAD system relevant PDM sub class
        protected string _PdmSubClass = string.Empty;

        // contains the PDM way to describe the CAD system relevant PDM main class and sub class
        protected string _PdmClassInfo = string.Empty;

        // helper object for XML doc based tasks
        protected XmlUtil _XmlUtilObj = new XmlUtil();

        // helper object for extended Aras object
        protected ArasUtil _ArasUtilObj;

        // helper object for PDM node based tasks
        protected PdmNodeUtil _PdmNodeUtilObj = new PdmNodeUtil();

        // helper object for expanding rel based data with less SOAP overhead
        protected ExpandUtil _ExpandUtilObj;

        // remember if the data have been loaded yet or if all the expected attributes are there already
        protected bool _IsDataLoaded;

        // information about the lock status
        protected bool _IsLockedByAnotherUser;

        // setting if multiple instances are allowed or not
        protected bool _IgnoreMultipleInstances;

        // the user messages collected for this node
        private List<UserMessage> _UserMessages;

        protected string _IsNXFamilyPart = "";



        /// <summary>
        /// Basic constructor.
        /// </summary>
        /// <param name="PdmSessionInfoObj"></param>
        public PdmNode(PdmSessionInfo PdmSessionInfoObj)
        {
            this._PdmAttrDict = new Dictionary<string, PdmAttrValue>();
            this._PwbInfoAttrHashtable = new Dictionary<string, KeyValuePair<string, string>>();
            this._PdmSessionInfo = PdmSessionInfoObj;
            this._ArasUtilObj = new ArasUtil(PdmSessionInfoObj);
            this._ExpandUtilObj = new ExpandUtil(this._ArasUtilObj);
            this.InitXml();
        }
        /// <summary>
        /// Constructor based on a previous PdmNode object and a new Aras item.
        /// </summary>
        /// <param name="pdmNode"></param>
        /// <param name="itemObj"></param>
        public PdmNode(PdmNode pdmNode, ref Item itemObj)
            : this(pdmNode._Innovator, pdmNode._PdmSessionInfo, ref itemObj, ref pdmNode._Log)
        {
            this._PdmSessionInfo = pdmNode._PdmSessionInfo;
            this._ArasUtilObj = new ArasUtil(pdmNode._PdmSessionInfo);
            this._ExpandUtilObj = new ExpandUtil(this._ArasUtilObj);
        }
        /// <summary>
        /// Constructor based on a session and an Aras item.
        /// </summary>
        /// <param name="InnovatorObj"></param>
        /// <param name="PdmSessionInfoObj"></param>
        /// <param name="ItemObj"></param>
        /// <param name="Log">Just pass this on.</param>
        public PdmNode(Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj, ref Item ItemObj, ref TempFileWriter Log)
        {
            this._ArasUtilObj = new ArasUtil(PdmSessionInfoObj);
            this._ExpandUtilObj = new ExpandUtil(this._ArasUtilObj);
            this._Innovator = InnovatorObj;
            this._PdmSessionInfo = PdmSessionInfoObj;
            // The item is checked before being stored, so a failing item stops construction.
            this.ArasUtilObj.CheckItem(ItemObj, "PdmNode.PdmNode(2) -> ItemObj", null);
            this._Item = ItemObj;
            this._Log = Log;
            this._PdmAttrDict = new Dictionary<string, PdmAttrValue>();
            this._PwbInfoAttrHashtable = new Dictionary<string, KeyValuePair<string, string>>();
            this.InitXml();
        }
        /// <summary>
        /// Clear the node.
        /// </summary>
        protected void Clear()
        {
            this._PdmAttrDict.Clear();
            this._PwbInfoAttrHashtable.Clear();
        }
        /// <summary>
        /// Abstract methods that need to be implemented in the inherting classes.
        /// </summary>
        public abstract Item Delete();
        public abstract PdmNode UpdateAttributes(IDictionary<string, string> Attributes, out Item UpdatedItem, out List<string> AttrsChanged, bool GetLockIfNeeded = true, bool UpdateAsSuperUser = false);
        /// <summary>
        /// Just lock the item.
        /// </summary>
        /// <returns></returns>
        public virtual Item BasicLock()
        {
            // The item is replaced by the lock result, then checked, so a failed lock throws but
            // the stored item is the error item.
            this._Item = ArasUtilObj.LockItem(this._Innovator, this._Item);
            this.ArasUtilObj.CheckItem(this._Item);
            return this._Item;
        }
        /// <summary>
        /// Just unlock the item.
        /// </summary>
        /// <returns></returns>
        public virtual Item BasicUnlock()
        {
            this._Item = ArasUtilObj.UnlockItem(this._Innovator, this._Item);
            this.ArasUtilObj.CheckItem(this._Item);
            return this._Item;
        }
        /// <summary>
        /// Getter.
        /// </summary>
        public Item InternalItem
        {
            get
            {
                return this._Item;
            }
        }
        /// <summary>
        /// Getter.
        /// </summary>
        public bool IsLockedByAnotherUser
        {
            // Reading this rebuilds the whole attribute dictionary each time, which costs server
            // calls.
            get
            {
                this.PrepareXml();
                return this._IsLockedByAnotherUser;
            }
        }
        /// <summary>
        /// Setter.
        /// </summary>
        public void SetLoadData(Item LoadedItem)
        {
            // Marks the data as loaded, so the next PrepareXml skips the preload step.
            this._Item = LoadedItem;
            this.ArasUtilObj.CheckItem(this._Item);
            this._IsDataLoaded = true;
        }
        /// <summary>
        /// Getter / Setter.
        /// </summary>
        public string PwbSupersedes { get; set; }
        /// <summary>
        /// Checks if this node object is locked by the active user.
        /// </summary>
        /// <returns></returns>
        public bool IsLockedByUser()
        {
            if (this.InternalItem == null){
                throw new Exception("PdmNode.IsLockedByUser -> InternalItem == null !");                
            }
            else{
                // Only status 1, a lock by the current user, counts; a lock by another user yields
                // false.
                return this.InternalItem.getLockStatus() == 1;
            }
        }
        /// <summary>
        /// Returns a description of the item in the format 'ITEMNUMBER'/'ITEMREVISION'.
        /// </summary>
        /// <returns></returns>
        public string GetIdentifyingName()
        {
            return this.GetIdentifyingName(false);
        }
        /// <summary>
        /// Returns a description of the item in the format 'ITEMNUMBER'/'ITEMREVISION' (Class info for 'Document' skipped).
        /// </summary>
        /// <param name="MainClass"></param>
        /// <returns></returns>
        public string GetIdentifyingName(string MainClass)
        {
            return this.GetIdentifyingName(MainClass, false);
        }
        public string GetIdentifyingName(bool AddPdmClass)
        {
            string pdmMainClass = this.GetPdmMainClass();
            return this.GetIdentifyingName(pdmMainClass, AddPdmClass);
        }
        /// <summary>
        /// Returns a description of the item in the format 'ITEMNUMBER'/'ITEMREVISION' (optionally, with the instance class info).
        /// </summary>
        /// <param name="MainClass"></param>
        /// <param name="AddPdmClass"></param>
        /// <returns></returns>
        public string GetIdentifyingName(string MainClass, bool AddPdmClass)
        {
            StringBuilder sb = new StringBuilder();
            // The name attribute depends on the main class: part number for BOM objects, CAD files
            // and design tables, keyed_name for files and BOM structures, else name.
            if (MainClass == this.GetSessionInfoObj().GetArasBomObjectType())
            {
                sb.Append(this.GetPdmAttrVal(this.GetSessionInfoObj().GetBomPartNumberAttr()));
            }
            else if (this.GetSessionInfoObj().IsCadFileType(MainClass) || this.GetSessionInfoObj().IsDesignTable(MainClass))
            {
                sb.Append(this.GetPdmAttrVal(this.GetSessionInfoObj().GetCadFilePartNumberAttr()));
            }
            else if (MainClass.Equals("File") || (MainClass.Equals(this._PdmSessionInfo.GetArasBomPartStructMainClass())))
            {
                sb.Append(this.GetPdmAttrVal("keyed_name"));
            }
            else
            {
                sb.Append(this.GetPdmAttrVal("name"));
            }
            if (AddPdmClass)
            {
                string temp = "";
                string pdmSubClass = "";
                this.GetPdmClassInformation(ref temp, ref pdmSubClass);
                // With a sub class the suffix is " (Main/Sub)", otherwise " (Main)".
                if (pdmSubClass != string.Empty)
                {
                    sb.Append(" (" + temp + "/" + pdmSubClass + ")");
                }
                else
                {
                    sb.Append(" (" + temp + ")");
                }
            }
            return sb.ToString();
        }
        /// <summary>
        /// Delete a relation.
        /// </summary>
        /// <param name="RelationId"></param>
        /// <param name="RelationType"></param>
        /// <param name="IsNewVersion"></param>
        /// <returns></returns>
        public Item DeleteRelation(string RelationId, string RelationType, ArasUtil.Versioning IsNewVersion)
        {
            string AmlString = "";
            string LogMsg = "";
            Item RelationItem = null;
            try
            {
                // The source item is passed by ref, so it may be replaced by the updated or new
                // version.
                RelationItem = this.ArasUtilObj.DeleteRelation(this._Innovator, ref this._Item, RelationId, RelationType, IsNewVersion, this._PdmSessionInfo.CreateDeleteRelsUpdSrcItem(), out AmlString, out LogMsg);
                this._Log.WriteLine("PdmNode.DeleteRelation -> AmlString:", true);
                this._Log.WriteLine(AmlString, true);
                this._Log.WriteLine("PdmNode.DeleteRelation -> deleted relation on '" + this.GetIdentifyingName(true) + "'(" + this.InternalItem.getID() + "/" + this.InternalItem.getProperty("generation") + ") -> '" + RelationType + "'/'" + RelationId + "'", true);
                this.ArasUtilObj.CheckItem(RelationItem);
            }
            catch (Exception e)
            {
                string e1 = e.Message;
                string errMsg = this.GetDeleteRelationErrorString(RelationId, RelationType, e1);
                this._Log.WriteLine("PdmNode.DeleteRelation -> caught exception: '" + e1 + "' / '" + errMsg + "'", true);
                this._Log.WriteLine("PdmNode.DeleteRelation -> corresponding AML request:" + AmlString, true);
                this._Log.WriteLine(e.StackTrace, true);
                throw new PwbSrvExc(errMsg, e);
            }
            finally
            {
                // The log message is written in finally, so it also appears when the deletion
                // fails.
                if (!(this._ArasUtilObj.IsNullOrEmpty(LogMsg)))
                {
                    this._Log.WriteLine("PdmNode.DeleteRelation -> LogMsg:[" + LogMsg + "]", true);
                }
            }
            // After a successful delete the data must be reloaded before the next use.
            this._IsDataLoaded = false;
            return RelationItem;
        }
        /// <summary>
        /// Returns an error description if a relation could not be deleted.
        /// </summary>
        /// <param name="RelationId"></param>
        /// <param name="RelationType"></param>
        /// <param name="ExceptionMessage"></param>
        /// <returns></returns>
        private string GetDeleteRelationErrorString(string RelationId, string RelationType, string ExceptionMessage)
        {
            string nodeClassification = "Could not delete relation of type '" + RelationType + "'";
            Item RelationItem = null;
            try
            {
                RelationItem = _Innovator.getItemById(RelationType, RelationId);
                if (RelationItem != null && !RelationItem.isError())
                {
                    string arasCadInstanceType = GetSessionInfoObj().GetArasCadInstanceType();
                    string arasBomInstanceType = GetSessionInfoObj().GetArasBomInstanceType();
                    // For instance relations the message names the source item's relation instead
                    // of the instance itself.
                    if (RelationType.Equals(arasCadInstanceType) || RelationType.Equals(arasBomInstanceType))
                    {
                        Item sourceObj = RelationItem.getPropertyItem("source_id");
                        if (sourceObj != null && !sourceObj.isError())
                        {
                            RelationItem = sourceObj;
                        }
                    }
                    if (RelationItem != null && !RelationItem.isError())
                    {
                        PdmRelation pdmRel = new PdmRelation(this._Innovator, this.GetSessionInfoObj(), RelationItem, true, ref this._Log, "*", "*");
                        PdmObject leftObject = pdmRel.GetSourcePdmObject();
                        PdmObject rightObject = pdmRel.GetTargetPdmObject();
                        string leftName = leftObject.GetIdentifyingName();
                        string rightName = rightObject.GetIdentifyingName();
                        if (!this._ArasUtilObj.IsNullOrEmpty(leftName) && !this._ArasUtilObj.IsNullOrEmpty(rightName))
                        {
                            nodeClassification = nodeClassification + " between '" + leftName + "' and '" + rightName + "'";
                        }
                    }
                }
            }
            catch (Exception e2)
            {
                this._Log.WriteLine("PdmNode.GetDeleteRelationErrorString -> caught error:'" + e2.Message + "'", true);
                this._Log.WriteLine(e2.StackTrace, true);
            }
            // The original exception message always ends the text, e.g. "Could not delete relation
            // of type 'X' (msg)".
            nodeClassification = nodeClassification + " (" + ExceptionMessage + ")";
            return nodeClassification;
        }
        /// <summary>
        /// Create a relationship between this node and another node.
        /// </summary>
        /// <param name="RightItem"></param>
        /// <param name="PdmClass"></param>
        /// <param name="Attributes"></param>
        /// <param name="IsNewVersion"></param>
        /// <param name="AdditionalInfoDict">Provides further details concerning the relationship to create.</param>
        /// <param name="CadDocAttrDict">Provides all relevant attribute information in which the relationship has been created.</param>
        /// <param name="PartAttrDict">Provides all relevant attribute information in which the relationship has been created.</param>
        /// <returns></returns>
        public Item CreateRelation(Item RightItem, string PdmClass, IDictionary<string, string> Attributes, ArasUtil.Versioning IsNewVersion, IDictionary<string, string> AdditionalInfoDict = null, IDictionary<string, string> CadDocAttrDict = null, IDictionary<string, string> PartAttrDict = null)
        {
            // A null attribute map is replaced, so the steps below can always add to it.
            if (Attributes == null)
            {
                Attributes = new Dictionary<string, string>();
            }
            // A missing lock is only logged; the creation is still tried and the server decides.
            if (!this.IsLockedByUser())
            {
                int LockStat = -9999;
                if (this.InternalItem != null)
                {
                    LockStat = this.InternalItem.getLockStatus();
                }
                this._Log.WriteLine("PdmNode.CreateRelation -> '" + this.GetIdentifyingName() + "': !IsLockedByUser() -> lock status is '" + LockStat.ToString() + "'", true);
            }
            // A caller's classification is kept; the configured sub class is only a default.
            if ((PdmClass == this._PdmSessionInfo.GetCadDocStructMainClass()) && (!Attributes.ContainsKey("classification")))
            {
                Attributes.Add("classification", this._PdmSessionInfo.GetCadDocStructSubClass());
            }
            if (PdmClass == this._PdmSessionInfo.GetArasBomPartStructMainClass() && !string.IsNullOrEmpty(this._PdmSessionInfo.GetArasBomPartStructSubClass()))
            {
                if (!Attributes.ContainsKey("classification"))
                {
                    Attributes.Add("classification", this._PdmSessionInfo.GetArasBomPartStructSubClass());
                }
            }
            //For these relation types the external owner has to be set.
            if (PdmClass == this._PdmSessionInfo.GetCadDocStructMainClass() || PdmClass == this._PdmSessionInfo.GetPartToCadDocRelation() || PdmClass == this._PdmSessionInfo.GetArasBomPartStructMainClass())
            {
                // Add throws if the caller already passed the external owner attribute, and that
                // exception is not wrapped.
                Attributes.Add(this._PdmSessionInfo.GetExternalOwnerAttrName(), this._PdmSessionInfo.GetExternalOwnerAttrValue());
            }
            // The custom method can replace the whole attribute map; a null result keeps the
            // prepared one.
            if (this._PdmSessionInfo.GetPreProcRelCreAttrsMethodName() != null)
            {
                Attributes = this.PreProcessRelCreAttr(RightItem, PdmClass, Attributes, AdditionalInfoDict, CadDocAttrDict, PartAttrDict);
            }
            Item RelationItem = null;
            try
            {
                string LogMsg;
                RelationItem = this.ArasUtilObj.CreateRelation(this._Innovator, ref this._Item, RightItem, PdmClass, Attributes, IsNewVersion, this._PdmSessionInfo.CreateDeleteRelsUpdSrcItem(), out LogMsg);
                this._Log.WriteLine("PdmNode.CreateRelation -> created relation on '" + this.GetIdentifyingName(true) + "'(" + this.InternalItem.getID() + "/" + this.InternalItem.getProperty("generation") + ") -> '" + PdmClass + "'/'" + this._Item.getID() + "'", true);
                if (!(this._ArasUtilObj.IsNullOrEmpty(LogMsg)))
                {
                    this._Log.WriteLine("PdmNode.CreateRelation -> LogMsg:[" + LogMsg + "]", true);
                }
                this.ArasUtilObj.CheckItem(RelationItem);
            }
            catch (Exception e)
            {
                string e1 = e.Message;
                // Failures are rethrown with a message naming both items where they can be
                // resolved.
                string errMsg = this.GetCreateRelationErrorString(ref RightItem, PdmClass, e1);
                throw new PwbSrvExc(errMsg, e);
            }
            // The loaded flag is cleared so the next PrepareXml rebuilds with the new relation.
            this._IsDataLoaded = false;
            return RelationItem;
        }
        /// <summary>
        /// The preprocess would be quite handy for PLM-systems which require a special structure of an attribute value.
        /// No longer reasonable as soon as the call of a method was introduced for this task. Function esists firstly for backwards compatibility.
        /// </summary>
        /// <param name="RightItem">The related right item; maybe <code>null</code></param>
        /// <param name="PdmClass">The type of relation to create</param>
        /// <param name="Attributes">The names and values of the actual relation attributes</param>
        /// <param name="AdditionalInfoDict">Provides additional informaton concerning the relation to be created</param>
        /// <param name="CadDocAttrDict">Provides additional information regarding the CAD document</param>
        /// <param name="PartAttrDict">Provides additional information regarding the Part</param>
        /// <returns>the new attribute dictionary to use for the actual relations attribute calculation</returns>
        private IDictionary<string, string> PreProcessRelCreAttr(Item RightItem, string PdmClass, IDictionary<string, string> Attributes, IDictionary<string, string> AdditionalInfoDict, IDictionary<string, string> CadDocAttrDict, IDictionary<string, string> PartAttrDict)
        {
            this._Log.WriteLine("PdmNode.PreProcessRelCreAttr -> 'Attributes' before calling custom method:", true);
            foreach (KeyValuePair<string, string> entry in Attributes)
            {
                this._Log.WriteLine("'" + entry.Key + "' -> '" + entry.Value + "'", true);
            }
            IDictionary<string, string> theVal = null;
            IDictionary<string, string> tbaDict = new Dictionary<string, string>
            {
                { "Type", PdmClass },
                { "LeftObjType", this.InternalItem.getType() },
                { "LeftObjId", this.InternalItem.getID() }
            };
            if (RightItem != null)
            {
                tbaDict.Add("RightObjType", RightItem.getType());
                tbaDict.Add("RightObjId", RightItem.getID());
            }
            else
            {
                // A missing right item is passed as "-" so the custom method always gets both
                // keys.
                tbaDict.Add("RightObjType", "-");
                tbaDict.Add("RightObjId", "-");
            }
            if (AdditionalInfoDict != null)
            {
                foreach (KeyValuePair<string, string> entry in AdditionalInfoDict)
                {
                    try
                    {
                        // Additional info overrides the built-in keys (Type, object types and ids)
                        // rather than failing on a duplicate.
                        if (tbaDict.ContainsKey(entry.Key))
                        {
                            string currentValue = tbaDict[entry.Key];
                            this._Log.WriteLine("PdmNode.PreProcessRelCreAttr -> overwriting the entry '" + entry.Key + "' from '" + currentValue + "' to '" + entry.Value + "'", true);
                            tbaDict[entry.Key] = entry.Value;
                        }
                        else
                        {
                            tbaDict.Add(entry);
                        }
                    }
                    catch (Exception e)
                    {
                        this._Log.WriteLine("PdmNode.PreProcessRelCreAttr -> caught exception:'" + e.Message + "'", true);
                        this._Log.WriteLine(e.StackTrace, true);
                    }
                }
            }
            this._PdmNodeUtilObj.CallPreProcRelCreAttrsMethod(this._PdmSessionInfo, this._Innovator, this._Log, Attributes, out theVal, tbaDict, CadDocAttrDict, PartAttrDict);
            if (theVal != null)
            {
                Attributes = theVal;
            }
            this._Log.WriteLine("PdmNode.PreProcessRelCreAttr -> 'Attributes' after calling custom method:", true);
            foreach (KeyValuePair<string, string> entry in Attributes)
            {
                this._Log.WriteLine("'" + entry.Key + "' -> '" + entry.Value + "'", true);
            }
            return Attributes;
        }
        /// <summary>
        /// Returns an error description if a relation could not be created.
        /// </summary>
        /// <param name="RightItem"></param>
        /// <param name="PdmClass"></param>
        /// <param name="ExceptionMessage"></param>
        /// <returns></returns>
        private string GetCreateRelationErrorString(ref Item RightItem, string PdmClass, string ExceptionMessage)
        {
            PdmNode pdmNode = this;
            StringBuilder errMsg = new StringBuilder("Could not create relation of type '" + PdmClass + "'");
            try
            {
                string LeftObjName = "";
                // The left name is used only when this node is a PdmObject; otherwise no item
                // names appear in the message.
                if (pdmNode is PdmObject)
                {
                    LeftObjName = (pdmNode as PdmObject).GetIdentifyingName();
                }
                string RightObjName = "";
                if (RightItem != null)
                {
                    PdmObject right = new PdmObject(this._Innovator, this.GetSessionInfoObj(), ref RightItem, ref this._Log);
                    RightObjName = right.GetIdentifyingName();
                }
                if (!this._ArasUtilObj.IsNullOrEmpty(LeftObjName) && !this._ArasUtilObj.IsNullOrEmpty(RightObjName))
                {
                    errMsg.Append(" between '" + LeftObjName + "' and '" + RightObjName + "'");
                }
            }
            catch (Exception e2)
            {
                this._Log.WriteLine("PdmNode.GetCreateRelationErrorString -> caught error:'" + e2.Message + "'", true);
                this._Log.WriteLine(e2.StackTrace, true);
            }
            errMsg.Append(" (" + ExceptionMessage + ")");
            return errMsg.ToString();
        }
        /// <summary>
        /// Returns the attributes whose values differ from the values stored in the database.
        /// </summary>
        /// <param name="Attributes"></param>
        /// <returns></returns>
        public IDictionary<string, string> GetChangedAttributes(IDictionary<string, string> Attributes)
        {
            return GetChangedAttributes(Attributes, false, false);
        }
        /// <summary>
        /// Returns all elements of 'Attributes' whose value differs from the value currently stored in the database (optionally compared as float values), optionally adding the unchanged identifying attributes.
        /// </summary>
        /// <param name="Attributes"></param>
        /// <param name="AddUnchangedIdentifyingAttributes"></param>
        /// <returns></returns>
        public IDictionary<string, string> GetChangedAttributes(IDictionary<string, string> Attributes, bool AddUnchangedIdentifyingAttributes, bool doFloatComparisonWhereApplicable = false)
        {
            Item GetItem = this._Innovator.newItem(this.InternalItem.getType(), "get");
            GetItem.setID(this.InternalItem.getID());
            GetItem.setAttribute("select", "*");
            Item RefreshResult = GetItem.apply();
            this.ArasUtilObj.CheckItem(RefreshResult, "PdmNode.GetChangedAttributes -> RefreshResult");
            IDictionary<string, string> ChangedAttributes = new Dictionary<string, string>();
            //go through the attributes that have been sent...
            foreach (KeyValuePair<string, string> entry in Attributes)
            {
                // The stored values come from a fresh get of all properties, not from the cached
                // item.
                string currentValue = RefreshResult.getProperty(entry.Key);
                bool equal = false;

                // Float comparison applies only when both sides parse with the invariant culture;
                // otherwise the strings are compared exactly, so "1.0" and "1" differ.
                if (doFloatComparisonWhereApplicable)
                {
                    float currentValueFloat;
                    bool currentValueIsFloat = float.TryParse(currentValue, NumberStyles.Float, CultureInfo.InvariantCulture, out currentValueFloat);
                    float otherValueFloat;
                    // Both values are parsed as float, so very close decimals can compare equal
                    // after rounding.
                    bool otherValueIsFloat = float.TryParse(entry.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out otherValueFloat); //e.g. "0.99999999999999" is not equal "1"

                    if (currentValueIsFloat && otherValueIsFloat)
                    {
                        equal = currentValueFloat == otherValueFloat;
                        if (equal && currentValue != entry.Value)
                        {
                            this._Log.WriteLine("PdmNode.GetChangedAttributes: '" + entry.Key + "' -> '" + entry.Value + "' <-> '" + currentValue + "' are equal as float values", true);
                        }
                    }
                    else
                    {
                        equal = currentValue == entry.Value;
                    }
                }
                else
                {
                    equal = currentValue == entry.Value;
                }

                
                if (!equal)
                {
                    ChangedAttributes.Add(entry);
                }
                else
                {
                    this._Log.WriteLine("PdmNode.GetChangedAttributes: Ignored attribute [" + entry.Key + "] with value [" + entry.Value + "].", true);
                }
            }
            if (AddUnchangedIdentifyingAttributes)
            {
                // CATIA drawings use the 2D identifying attribute list; all other classes use the
                // general list.
                if(this._PdmSessionInfo.IsCatDrawingType(GetPdmClassInternal()))
                {
                    foreach (var idAttr in this._PdmSessionInfo.GetIdentifyingAttributes2D())
                    {
                        if (!ChangedAttributes.ContainsKey(idAttr))
                        {
                            // The sentinel default tells a missing property apart from an empty
                            // one, so existing empty identifying values are still added.
                            var attrValue = RefreshResult.getProperty(idAttr, "@@PropertyNotExisting@@");
                            if (!attrValue.Equals("@@PropertyNotExisting@@"))
                            {
                                this._Log.WriteLine("PdmNode.GetChangedAttributes: Added existing identifying 2D attribute:'" + idAttr + "'/'" + attrValue + "'", true);
                                ChangedAttributes.Add(idAttr, attrValue);
                            }
                        }
                    }
                }
                else
                {
                    foreach (string idAttr in this._PdmSessionInfo.GetIdentifyingAttributes())
                    {
                        if (!ChangedAttributes.ContainsKey(idAttr))
                        {
                            string attrValue = RefreshResult.getProperty(idAttr, "@@PropertyNotExisting@@");
                            if (!attrValue.Equals("@@PropertyNotExisting@@"))
                            {
                                this._Log.WriteLine("PdmNode.GetChangedAttributes: Added existing identifying attribute:'" + idAttr + "'/'" + attrValue + "'", true);
                                ChangedAttributes.Add(idAttr, attrValue);
                            }
                        }
                    }
                }
            }
            return ChangedAttributes;
        }
        /// <summary>
        /// returns the attribute values of an object that are relevant for identifying a CAD file.
        /// </summary>
        /// <returns></returns>
        public IDictionary<string, string> GetIdentifyingAttributeValues()
        {
            List<string> IdentifyingAttributes = this._PdmSessionInfo.GetIdentifyingAttributes();
            Item GetItem = this._Innovator.newItem(this.InternalItem.getType(), "get");
            GetItem.setID(this.InternalItem.getID());
            GetItem.setAttribute("select", "*");
            Item RefreshResult = GetItem.apply();
            this.ArasUtilObj.CheckItem(RefreshResult, "PdmNode.GetIdentifyingAttributeValues -> RefreshResult");
            IDictionary<string, string> IdentAttrValue = new Dictionary<string, string>();
            foreach (string currentItem in IdentifyingAttributes)
            {
                string attrValue = RefreshResult.getProperty(currentItem);
                // Empty or missing identifying values are left out of the result.
                if (!this._ArasUtilObj.IsNullOrEmpty(attrValue))
                {
                    IdentAttrValue.Add(currentItem, attrValue);
                }
            }
            return IdentAttrValue;
        }
        /// <summary>
        /// Checks if the item is a release.
        /// </summary>
        /// <returns></returns>
        public bool IsReleased()
        {
            return this.InternalItem.getProperty("is_released") == "1";
        }
        /// <summary>
        /// Fills the PDM attribute dictionary and the PWB info attributes from the internal item.
        /// </summary>
        /// <param name="AdditionalPwbInfoAttrs"></param>
        /// <param name="GetLatestItemGeneration"></param>
        public void BuildAttributeDictionary(IDictionary<string, string> AdditionalPwbInfoAttrs, bool GetLatestItemGeneration)
        {
            if (this._Item == null)
            {
                this.Log("PdmNode.BuildAttributeDictionary -> _Item == null !");
                return;
            }
            if (this._Item.isError())
            {
                this.Log("PdmNode.BuildAttributeDictionary -> _Item.isError() !");
                return;
            }
            // The dictionaries are cleared first, so every call rebuilds them from the current
            // item.
            this.Clear();
            bool ReturnAllPdmAttrs = this.GetSessionInfoObj().ReturnAllPdmAttrs();
            string GetNullRelsOfType = "";
            // Null relations are collected only when config items may be modified, for BOM part
            // structures or, with variant expand on, CAD structures.
            if (this.GetSessionInfoObj().ModifyConfigItems())
            {
                if (this.GetPdmClass().Equals(this.GetSessionInfoObj().GetArasBomPartStructMainClass()))
                {
                    GetNullRelsOfType = this.GetSessionInfoObj().GetArasBomInstanceType();
                }
                else if (this.GetPdmMainClass().Equals(this.GetSessionInfoObj().GetCadDocStructMainClass()) && this.GetSessionInfoObj().UseCadStructureVariantExpand())
                {
                    GetNullRelsOfType = this.GetSessionInfoObj().GetArasCadInstanceType();
                }
            }
            XmlElement itemElem = this.InternalItem.node;
            if (itemElem != null)
            {
                this.PdmAttrsAmlToDict(itemElem, ReturnAllPdmAttrs, GetNullRelsOfType, ref this._PdmAttrDict);
            }
            else
            {
                this._Log.WriteLine("PdmNode.BuildAttributeDictionary -> ItemXmlElement == null -> can not add PDM attributes!", true);
            }
            // The class attribute goes in with the existing-value check, so it replaces a loaded
            // value unless the computed class is empty.
            this.AddPdmAttribute(this.GetSessionInfoObj().GetClassAttribute(), this.GetPdmClass(), true);
            // Errors from the subclass attributes are logged, not rethrown, so the lock and
            // permission info is still built.
            try
            {
                this.AddSpecificAttributes();
            }
            catch (Exception e)
            {
                this._Log.WriteLine("PdmNode.BuildAttributeDictionary ('" + this.InternalItem.getID() + "') -> caught exception when calling 'AddSpecificAttributes' : '" + e.Message + "'", true);
                this._Log.WriteLine("Stack trace:'" + e.StackTrace + "'", true);
            }
            this.AddPwbInfoAttribute("PwbKey", this.InternalItem.getID());
            this.AddPwbInfoAttribute("PwbClass", this.GetPdmClass());
            this.AddPwbInfoAttribute("PwbConfigId", this.InternalItem.getProperty("config_id"));
            // Aras lock status: 0 unlocked, 1 locked by the current user, 2 locked by another
            // user.
            int lockStatus = this.InternalItem.getLockStatus();
            this._IsLockedByAnotherUser = lockStatus == 2;
            if (lockStatus != 0)
            {
                string lockedById;
                // For a lock by the current user the session user id is used instead of the item's
                // locked_by_id.
                if (lockStatus == 1)
                {
                    lockedById = this._Innovator.getUserID();
                }
                else
                {
                    lockedById = this.InternalItem.getProperty("locked_by_id");
                }
                string lockerLoginName = this._PdmSessionInfo.GetUserById(lockedById).getProperty("login_name");
                this.AddPwbInfoAttribute("PwbIsCheckedOutBy", lockerLoginName);
            }
            string supersededBy = this.InternalItem.getProperty(this._PdmSessionInfo.GetObjSupersededByAttribute());
            if (!this._ArasUtilObj.IsNullOrEmpty(supersededBy))
            {
                this.AddPwbInfoAttribute("PwbSupersededByObject", supersededBy);
            }
            // Check-in is offered only when the current user holds the lock.
            bool isCheckInAllowed = lockStatus == 1;
            this.AddPwbInfoAttribute("PwbIsCheckInAllowed", isCheckInAllowed.ToString().ToLower());
            if (this._PdmSessionInfo.Reconnect)
            {
                this.AddPwbInfoAttribute("PwbReconnected", "true");
            }
            if (this._PdmSessionInfo.ReconnectStd)
            {
                this.AddPwbInfoAttribute("PwbReconnectedStd", "true");
            }
            IDictionary<string, string> customAttrDict = new Dictionary<string, string>();
            bool isEditAllowed;
            bool isClaimAllowed;
            bool claimAsNewGeneration;
            bool createNewGenAtUpdate;
            if (!this._PdmSessionInfo.CustomAttrDictExists(this.InternalItem.getID(), ref customAttrDict))
            {
                IDictionary<string, string> hardcodedSettings;
                this._PdmSessionInfo.HardcodedGetItemConfigSettings(this.InternalItem, out hardcodedSettings, out isEditAllowed, out isClaimAllowed, out claimAsNewGeneration, out createNewGenAtUpdate);
                this._Log.WriteLine("PdmNode.BuildAttributeDictionary ('" + this.InternalItem.getID() + "') -> hardcoded edit and claim values: '" + isEditAllowed.ToString() + "' / '" + isClaimAllowed.ToString() + "' / '" + claimAsNewGeneration.ToString() + "'", true);
            }
            else
            {
                this.GetFlexibleItemInfoValues(customAttrDict, out isEditAllowed, out isClaimAllowed, out claimAsNewGeneration, out createNewGenAtUpdate);
                this._Log.WriteLine("PdmNode.BuildAttributeDictionary ('" + this.InternalItem.getID() + "') -> custom edit and claim values: '" + isEditAllowed.ToString() + "' / '" + isClaimAllowed.ToString() + "' / '" + claimAsNewGeneration.ToString() + "'", true);
            }
            // The context check runs only when editing is allowed already, so it can only revoke
            // edit rights, never grant them.
            if (isEditAllowed)
            {
                isEditAllowed = this.CheckEditAllowedInContext(isEditAllowed);
            }
            this.AddPwbInfoAttribute("PwbClaimAsNewGeneration", claimAsNewGeneration.ToString().ToLower());
            this.AddPwbInfoAttribute("PwbIsEditAllowed", isEditAllowed.ToString().ToLower());
            bool isLatestVersion = this.InternalItem.getProperty("is_current") == "1";
            this.AddPwbInfoAttribute("PwbIsLatestVersion", isLatestVersion.ToString().ToLower());
            // Claiming an older generation is always refused, whatever the configured or hardcoded
            // settings say.
            if (!isLatestVersion)
            {
                this._Log.WriteLine("PdmNode.BuildAttributeDictionary ('" + this.InternalItem.getID() + ") -> is not the latest generation -> 'claim' is not allowed !", true);
                isClaimAllowed = false;
            }
            this.AddPwbInfoAttribute("PwbIsCheckOutAllowed", isClaimAllowed.ToString().ToLower());
            // Generation info is added only for CAD files and documents, and only when the latest
            // generation was asked for.
            if ((this.GetPdmMainClass() == this.GetSessionInfoObj().GetCadFileType() || this.GetPdmMainClass() == this.GetSessionInfoObj().GetDocumentObjectType()) && GetLatestItemGeneration)
            {
                this.SetCurrentGenPwbInfo();
            }
            // Updating sub-component relations follows the final edit permission, including the
            // context check.
            this.AddPwbInfoAttribute("PwbIsUpdateSubCmpRelsAllowed", isEditAllowed.ToString().ToLower());
            if (this.PwbSupersedes != null)
            {
                this.AddPwbInfoAttribute("PwbSupersedes", this.PwbSupersedes);
            }
            // Caller-supplied info attributes are added after the built-in ones, just before the
            // subclass adds its own.
            if (AdditionalPwbInfoAttrs != null)
            {
                foreach (KeyValuePair<string, string> entry in AdditionalPwbInfoAttrs)
                {
                    this.AddPwbInfoAttribute(entry.Key, entry.Value);
                }
            }
            this.AddSpecificPwbInfoAttributes();
        }
        /// <summary>
        /// Reads the edit and claim settings from a custom attribute dictionary.
        /// </summary>
        /// <param name="CustomAttrDict"></param>
        /// <param name="IsEditAllowed"></param>
        /// <param name="IsClaimAllowed"></param>
        /// <param name="ClaimAsNewGeneration"></param>
        /// <param name="CreateNewGenAtUpdate"></param>
        private void GetFlexibleItemInfoValues(IDictionary<string, string> CustomAttrDict, out bool IsEditAllowed, out bool IsClaimAllowed, out bool ClaimAsNewGeneration, out bool CreateNewGenAtUpdate)
        {
            this._Log.WriteLine("PdmNode.GetCustomEditAndClaimValues -> CustomAttrDict:", true);
            foreach (KeyValuePair<string, string> entry in CustomAttrDict)
            {
                this._Log.WriteLine(" -> '" + entry.Key + "' -> '" + entry.Value + "'", true);
            }
            // Both keys are required; the two generation keys are optional and default to false,
            // as do unparsable values.
            if (!CustomAttrDict.ContainsKey("IsEditAllowed") || !CustomAttrDict.ContainsKey("IsClaimAllowed"))
            {
                throw new PwbException("Information is missing ('" + this.GetSessionInfoObj().GetClaimedIsNewGenAttr() + "' / '" + this.GetSessionInfoObj().GetCustomItemInfoSettingStr + "' / '" + this.GetSessionInfoObj().GetCustomItemInfoMethodName() + "'). Please contact your administrator.", "");
            }
            IsEditAllowed = this._ArasUtilObj.ParseBoolean(CustomAttrDict["IsEditAllowed"], false);
            IsClaimAllowed = this._ArasUtilObj.ParseBoolean(CustomAttrDict["IsClaimAllowed"], false);
            ClaimAsNewGeneration = false;
            if (CustomAttrDict.ContainsKey("ClaimAsNewGeneration"))
            {
                ClaimAsNewGeneration = this._ArasUtilObj.ParseBoolean(CustomAttrDict["ClaimAsNewGeneration"], false);
            }
            CreateNewGenAtUpdate = false;
            if (CustomAttrDict.ContainsKey("CreateNewGenAtUpdate"))
            {
                CreateNewGenAtUpdate = this._ArasUtilObj.ParseBoolean(CustomAttrDict["CreateNewGenAtUpdate"], false);
            }
        }
        /// <summary>
        /// Adds the generation information of the item and, if needed, of its newest generation.
        /// </summary>
        private void SetCurrentGenPwbInfo()
        {
            // A current item reports its own generation; otherwise the newest generation is looked
            // up and reported when it differs.
            if (this.InternalItem.getProperty("is_current", "") == "1")
            {
                this.AddPwbInfoAttribute("PwbHasVersion", this.InternalItem.getProperty("generation", ""));
                return;
            }
            string currentGeneration = "";
            string newestGeneration = "";
            string generationInfoMsg;
            Item newestItem = this.ArasUtilObj.GetItemGenerationInfo(this._Innovator, this.InternalItem, ref currentGeneration, ref newestGeneration, out generationInfoMsg, "generation,locked_by_id");
            this.AddPwbInfoAttribute("PwbHasVersion", currentGeneration);
            if (currentGeneration != newestGeneration)
            {
                this.AddPwbInfoAttribute("PwbHasLatestVersion", newestGeneration);
                // This may overwrite the checked-out user of the current item with the locker of
                // the newest generation.
                if (this._PdmSessionInfo.ShowNewestVersionLockedBy())
                {
                    string newestLockedById = newestItem.getProperty("locked_by_id");
                    this._Log.WriteLine("PdmNode.BuildAttributeDictionary -> NewestGenerationLockedById:'" + newestLockedById + "'", true);
                    if (!this._ArasUtilObj.IsNullOrEmpty(newestLockedById))
                    {
                        string newestLockerLoginName = this._PdmSessionInfo.GetUserById(newestLockedById).getProperty("login_name");
                        this._Log.WriteLine("PdmNode.BuildPwbXmlDomStructure -> NewestGenLockerUserLoginName:'" + newestLockerLoginName + "'", true);
                        this.AddPwbInfoAttribute("PwbIsCheckedOutBy", newestLockerLoginName);
                    }
                }
            }
        }
        /// <summary>
        /// See if the data are loaded I need.
        /// </summary>
        /// <returns></returns>
        public bool IsDataLoaded()
        {
            return this._IsDataLoaded;
        }
        /// <summary>
        /// Print the dictionary to the log.
        /// </summary>
        /// <param name="Name"></param>
        /// <param name="EmbeddedPdmAttrDict"></param>
        private void PrintDictionaryContent(string Name, IDictionary<string, PdmAttrValue> EmbeddedPdmAttrDict)
        {
            this._Log.WriteLine("Dictionary '" + Name + "'", true);
            IEnumerator<KeyValuePair<string, PdmAttrValue>> entries = EmbeddedPdmAttrDict.GetEnumerator();
            while (entries.MoveNext())
            {
                KeyValuePair<string, PdmAttrValue> currentEntry = entries.Current;
                this._Log.WriteLine("'" + currentEntry.Key + "' -> '" + currentEntry.Value + "'", true);
            }
        }
        /// <summary>
        /// Getter.
        /// </summary>
        public string MainXmlTag
        {
            get
            {
                return this._MainXmlTag;
            }
        }
        /// <summary>
        /// Iterator.
        /// </summary>
        public IEnumerable<KeyValuePair<string, PdmAttrValue>> PdmAttrDictIterator
        {
            get
            {
                foreach (KeyValuePair<string, PdmAttrValue> entryPair in this._PdmAttrDict)
                {
                    yield return entryPair;
                }
            }
        }
        /// <summary>
        /// Iterator.
        /// </summary>
        public IEnumerable<KeyValuePair<string, KeyValuePair<string, string>>> PwbInfoAttrIterator
        {
            get
            {
                foreach (KeyValuePair<string, KeyValuePair<string, string>> entryPair in this._PwbInfoAttrHashtable)
                {
                    yield return entryPair;
                }
            }
        }
        /// <summary>
        /// Getter / Setter.
        /// </summary>
        public bool IgnoreMultipleInstances
        {
            get
            {
                return this._IgnoreMultipleInstances;
            }
            set
            {
                this._IgnoreMultipleInstances = value;
            }
        }
        /// <summary>
        /// Getter. Creator Method.
        /// </summary>
        public List<UserMessage> UserMessages
        {
            get
            {
                // The list is created on first access, so this never returns null.
                if (this._UserMessages == null)
                {
                    this._UserMessages = new List<UserMessage>();
                }
                return this._UserMessages;
            }
        }
        /// <summary>
        /// Only if the data have not been loaded yet, execute a prepare function which will add all relevant data to the attribute dictionary.
        /// </summary>
        protected void PrepareXml()
        {
            PrepareXml(null, true);
        }
        /// <summary>
        /// Prepare the XML document.
        /// </summary>
        /// <param name="AdditionalPwbInfoAttrs"></param>
        protected void PrepareXml(IDictionary<string, string> AdditionalPwbInfoAttrs, bool GetLatestItemGeneration)
        {
            // Nothing is built without an item or an expand helper; the dictionaries stay as they
            // were.
            if (this._Item == null || this._ExpandUtilObj == null)
            {
                return;
            }
            else
            {
                // Preloading runs only before the first load, yet the dictionary is rebuilt on
                // every call.
                if (!this.IsDataLoaded())
                {
                    // radically prepare one call for the expanding of related and dependent items - optimization for rel based
                    // operations since the current IOM based SOAP calls may be heavier than the actual database operations
                    this._ExpandUtilObj.PreLoadData(this._Innovator, this._PdmSessionInfo, this);
                }
                BuildAttributeDictionary(AdditionalPwbInfoAttrs, GetLatestItemGeneration);
            }
        }
        protected ArasUtil ArasUtilObj
        {
            get
            {
                // Created lazily with the log for the case where no constructor set the helper.
                if (this._ArasUtilObj == null)
                {
                    this._ArasUtilObj = new ArasUtil(this._PdmSessionInfo, this._Log);
                }
                return this._ArasUtilObj;
            }
        }
        /// <summary>
        /// Converts an AML-XML snippet into a single dimension dictionary.
        /// </summary>
        /// <param name="ItemXmlElement"></param>
        /// <param name="ReturnAllPdmAttrs"></param>
        /// <param name="GetNullRelsOfType"></param>
        /// <param name="PdmAttrDictionary"></param>
        private void PdmAttrsAmlToDict(XmlElement ItemXmlElement, bool ReturnAllPdmAttrs, string GetNullRelsOfType, ref IDictionary<string, PdmAttrValue> PdmAttrDictionary)
        {
            string ItemType = ItemXmlElement.GetAttribute("type");
            HashSet<string> AttrItemsOfType = this._PdmSessionInfo.ReturnAttributeItemsOfType();
            this._PdmSessionInfo.Log("PdmNode.PdmAttrsAmlToDict -> ItemXmlElement.OuterXml:'" + ItemXmlElement.OuterXml + "'", 2);
            bool IsNonRelationNode = !(this.IsRelation());
            bool GetAllAttributes = true;
            HashSet<string> AttributesToRet = new HashSet<string>();
            this._PdmSessionInfo.GetPdmAttrsToRetrieve(this.GetPdmMainClass(), IsNonRelationNode, out GetAllAttributes, ref AttributesToRet, false);
            bool KeyedNameForCadIsConfigured = this._PdmSessionInfo.KeyedNameForCadInfoIsConfigured();
            foreach (XmlNode currentItemXmlNodeTmp in ItemXmlElement.ChildNodes)
            {
                //match Xml tags with the list of Aras class attributes we are interested in
                XmlElement currentItemXmlNode = currentItemXmlNodeTmp as XmlElement;
                if (null != currentItemXmlNode)
                {
                    string currentXmlAttr = currentItemXmlNode.Name;
                    if (GetAllAttributes || AttributesToRet.Contains(currentXmlAttr))
                    {
                        if (ReturnAllPdmAttrs || this._PdmSessionInfo.ReturnPdmAttr(currentXmlAttr))
                        {
                            List<Item> embeddedObjs = new List<Item>();
                            string keyedName;
                            string currentXmlVal;
                            string typeStr;
                            string keyStr = "";
                            string checksumStr = "";
                            PdmAttrValue currentAttrValue;
                            if (currentXmlAttr.Equals("Relationships"))
                            {
                                //do not write the relationships attribute ('currentXmlAttr') into the dict only its sub-items                                
                                if (this._ArasUtilObj.IsNullOrEmpty(GetNullRelsOfType))
                                {
                                    this._Log.WriteLine("aPdmNode.PdmAttrsAmlToDict -> this type:'" + ItemType + "', GetNullRelsOfType:'" + GetNullRelsOfType + "' -> continuing", true);
                                    continue;
                                }
                                XmlNodeList relsNodes = currentItemXmlNode.GetElementsByTagName("Item");
                                if (0 == relsNodes.Count)
                                {
                                    continue;
                                }
                                // Only the first Item under Relationships is checked for type; if
                                // it differs, the whole block is skipped even when later items
                                // would match.
                                bool RelsTypeMismatch = true;
                                XmlNode cur0 = relsNodes.Item(0);
                                if (cur0 != null)
                                {
                                    XmlNode type0 = cur0.Attributes.GetNamedItem("type");
                                    if ((type0 != null) && (!this._ArasUtilObj.IsNullOrEmpty(type0.Value)) && (type0.Value.Equals(GetNullRelsOfType)))
                                    {
                                        RelsTypeMismatch = false;
                                    }
                                }
                                if (RelsTypeMismatch)
                                {
                                    continue;
                                }
                                for (int j = 0; j < relsNodes.Count; j++)
                                {
                                    XmlNode currentItemNode = relsNodes.Item(j);
                                    if (currentItemNode != null)
                                    {
                                        XmlNode retTypeNode = currentItemNode.Attributes.GetNamedItem("type");
                                        if ((retTypeNode != null) && (!this._ArasUtilObj.IsNullOrEmpty(retTypeNode.Value)))
                                        {
                                            string retType = retTypeNode.Value;
                                            if (retType.Equals(GetNullRelsOfType))
                                            {
                                                this._Log.WriteLine("PdmNode.PdmAttrsAmlToDict -> adding embedded item of type '" + GetNullRelsOfType + "'", true);
                                                XmlNode nodeItemId = currentItemNode.Attributes.GetNamedItem("id");
                                                if (nodeItemId == null)
                                                {
                                                    this._Log.WriteLine("PdmNode.PdmAttrsAmlToDict -> (" + j.ToString() + "/" + relsNodes.Count.ToString() + ") ItemId == null !", true);
                                                    continue;
                                                }
                                                else if (this._ArasUtilObj.IsNullOrEmpty(nodeItemId.Value))
                                                {
                                                    this._Log.WriteLine("PdmNode.PdmAttrsAmlToDict -> (" + j.ToString() + "/" + relsNodes.Count.ToString() + ") IsNullOrEmpty(ItemId.Value) !", true);
                                                    continue;
                                                }
                                                Item currentItem = this._Innovator.getItemById(retType, nodeItemId.Value);
                                                this._ArasUtilObj.CheckItem(currentItem);
                                                embeddedObjs.Add(currentItem);
                                            }
                                            else
                                            {
                                                this._Log.WriteLine("PdmNode.PdmAttrsAmlToDict -> expected null relation '" + GetNullRelsOfType + "', found '" + retType + "' !", true);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        this._Log.WriteLine("PdmNode.PdmAttrsAmlToDict -> j:'" + j.ToString() + "'/'" + relsNodes.Count.ToString() + "', CurrentItemXmlNode == null", true);
                                    }
                                }
                            }
                            // The out values are reset for every tag because the keyed name lookup
                            // may leave them from the previous child element.
                            typeStr = "";
                            keyStr = "";
                            checksumStr = "";
                            keyedName = this.GetKeyedNameFromXmlElement(currentItemXmlNode, out typeStr, KeyedNameForCadIsConfigured);
                            if (!this._ArasUtilObj.IsNullOrEmpty(keyedName))
                            {
                                currentXmlVal = keyedName;
                                keyStr = this.GetKeyStringFromXmlElement(currentItemXmlNode);
                                // A checksum is read only for File references, so other typed
                                // references carry an empty checksum.
                                if (typeStr.Equals("File"))
                                {
                                    checksumStr = this.GetChecksumStringFromXmlElement(currentItemXmlNode);
                                }
                            }
                            else
                            {
                                currentXmlVal = currentItemXmlNode.InnerText;
                            }
                            // Referenced objects of configured types are registered for return,
                            // keyed by their id and, for files, their checksum.
                            if (AttrItemsOfType.Contains(typeStr))
                            {
                                this._PdmSessionInfo.AddObjToBeReturned(typeStr, keyStr, checksumStr);
                            }
                            currentAttrValue = new PdmAttrValue(currentXmlVal, typeStr, keyStr, checksumStr);
                            if (embeddedObjs.Count > 0)
                            {
                                // When null relations were collected, the entry is stored under
                                // the relation type name instead of "Relationships", so callers
                                // find the embedded items by that type.
                                currentXmlAttr = GetNullRelsOfType;
                                currentAttrValue.EmbeddedObjs = embeddedObjs;
                            }
                            // The first value for a tag wins; a repeated tag is only logged, never
                            // overwrites.
                            if (!PdmAttrDictionary.ContainsKey(currentXmlAttr))
                            {
                                PdmAttrDictionary.Add(currentXmlAttr, currentAttrValue);
                            }
                            else
                            {
                                PdmAttrValue oldEntry = PdmAttrDictionary[currentXmlAttr];
                                this._PdmSessionInfo.Log("PdmNode.PdmAttrsAmlToDict -> not adding '" + currentXmlAttr + "' -> '" + currentAttrValue + "' to the dictionary because the entry already exists with the value '" + oldEntry.ToString() + "'.", 1);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns the type from an XmlElement.
        /// </summary>
        /// <param name="XmlElementObj"></param>
        /// <returns></returns>
        private string GetTypeStringFromXmlElement(XmlElement XmlElementObj)
        {
            string TypeStr = "";
            try
            {
                XmlNode typeNode = XmlElementObj.Attributes.GetNamedItem("type");
                if (typeNode != null && !(this._ArasUtilObj.IsNullOrEmpty(typeNode.Value)))
                {
                    TypeStr = typeNode.Value;
                }
            }
            catch (Exception e2)
            {
                this._Log.WriteLine("PdmNode.GetTypeStringFromXmlElement -> caught exception:'" + e2.Message + "'", true);
                this._Log.WriteLine(e2.StackTrace, true);
                this._Log.WriteLine("PdmNode.GetTypeStringFromXmlElement -> returning '" + TypeStr + "'", true);
            }
            return TypeStr;
        }
        /// <summary>
        /// Returns the keyed_name from an XmlElement.
        /// </summary>
        /// <param name="XmlElementObj"></param>
        /// <param name="TypeStr"></param>
        /// <param name="KeyedNameForCadIsConfigured"></param>
        /// <returns></returns>
        private string GetKeyedNameFromXmlElement(XmlElement XmlElementObj, out string TypeStr, bool KeyedNameForCadIsConfigured)
        {
            string KeyedName = "";
            TypeStr = GetTypeStringFromXmlElement(XmlElementObj);
            try
            {
                if (!KeyedNameForCadIsConfigured)
                {
                    KeyedName = this.GetKeyedNameValue(XmlElementObj);
                }
                else
                {
                    string attrToEvaluate = "";
                    string typeToCompareTo = "";
                    this._PdmSessionInfo.GetKeyedNameForCadInfo(ref attrToEvaluate, ref typeToCompareTo);
                    // The CAD-specific keyed name is used only for the one configured tag; all
                    // other tags keep the plain keyed_name attribute.
                    if (XmlElementObj.Name != attrToEvaluate)
                    {
                        KeyedName = this.GetKeyedNameValue(XmlElementObj);
                    }
                    else
                    {
                        string key = GetKeyStringFromXmlElement(XmlElementObj);
                        KeyedName = this._PdmSessionInfo.GetKeyedNameForCad(TypeStr, key, typeToCompareTo);
                    }
                }
            }
            catch (Exception e2)
            {
                this._Log.WriteLine("PdmNode.GetKeyedNameFromXmlElement -> caught exception:'" + e2.Message + "'", true);
                this._Log.WriteLine(e2.StackTrace, true);
                this._Log.WriteLine("PdmNode.GetKeyedNameFromXmlElement -> returning '" + KeyedName + "'", true);
            }
            return KeyedName;
        }
        /// <summary>
        /// Retrieve the 'keyed_name' attribute.
        /// </summary>
        /// <param name="XmlElementObj"></param>
        /// <returns></returns>
        private string GetKeyedNameValue(XmlElement XmlElementObj)
        {
            string KeyedName = "";
            string TagName = "keyed_name";
            XmlNode AddrNode = XmlElementObj.Attributes.GetNamedItem(TagName);
            if (AddrNode != null && !(this._ArasUtilObj.IsNullOrEmpty(AddrNode.Value)))
            {
                KeyedName = AddrNode.Value;
            }
            return KeyedName;
        }
        /// <summary>
        /// Returns the key used as reference to another entry from within an XmlElement.
        /// </summary>
        /// <param name="XmlElementObj"></param>
        /// <returns></returns>
        private string GetKeyStringFromXmlElement(XmlElement XmlElementObj)
        {
            string KeyIdRet1 = "";
            try
            {
                XmlNodeList subNodeList = XmlElementObj.ChildNodes;
                for (int i = 0; i < subNodeList.Count; i++)
                {
                    XmlNode currentItem = subNodeList.Item(i);
                    // A child without children is taken as a text node holding the id itself; an
                    // element child supplies the id through its "id" attribute. The first
                    // non-empty hit wins.
                    if (currentItem.ChildNodes.Count == 0) //text node
                    {
                        KeyIdRet1 = currentItem.InnerText;
                        if (!(this._ArasUtilObj.IsNullOrEmpty(KeyIdRet1)))
                        {
                            return KeyIdRet1;
                        }
                        continue;
                    }
                    XmlElement currentItemXmlNode = currentItem as XmlElement;
                    if (null != currentItemXmlNode)
                    {
                        KeyIdRet1 = currentItemXmlNode.GetAttribute("id");
                        if (!(this._ArasUtilObj.IsNullOrEmpty(KeyIdRet1)))
                        {
                            return KeyIdRet1;
                        }
                        continue;
                    }
                }
                // With no id found among the children, the element's whole text is used.
                KeyIdRet1 = XmlElementObj.InnerText;
            }
            catch (Exception e2)
            {
                this._Log.WriteLine("PdmNode.GetKeyStringFromXmlElement -> caught exception:'" + e2.Message + "'", true);
                this._Log.WriteLine(e2.StackTrace, true);
                this._Log.WriteLine("PdmNode.GetKeyStringFromXmlElement -> returning '" + KeyIdRet1 + "'", true);
            }
            return KeyIdRet1;
        }
        /// <summary>
        /// Returns the checksum from an XmlElement.
        /// </summary>
        /// <param name="XmlElementObj"></param>
        /// <returns></returns>
        private string GetChecksumStringFromXmlElement(XmlElement XmlElementObj)
        {
            string KeyString = "";
            if (XmlElementObj != null)
            {
                try
                {
                    XmlNodeList subNodeList = XmlElementObj.ChildNodes;
                    for (int i = 0; i < subNodeList.Count; i++)
                    {
                        XmlNode currentItem = subNodeList.Item(i);
                        // The checksum is searched one level down, inside the referenced item
                        // element, and the first non-empty "checksum" child is returned.
                        if (currentItem.ChildNodes.Count > 0)
                        {
                            XmlElement currentItemXmlNode = currentItem as XmlElement;
                            if (null != currentItemXmlNode)
                            {
                                for (int j = 0; j < currentItemXmlNode.ChildNodes.Count; j++)
                                {
                                    XmlNode chkSumNode = currentItemXmlNode.ChildNodes.Item(j);
                                    if (chkSumNode.Name.Equals("checksum"))
                                    {
                                        KeyString = chkSumNode.InnerText;
                                        if (!(this._ArasUtilObj.IsNullOrEmpty(KeyString)))
                                        {
                                            return KeyString;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e2)
                {
                    this._Log.WriteLine("PdmNode.GetChecksumStringFromXmlElement -> caught exception:'" + e2.Message + "'", true);
                    this._Log.WriteLine(e2.StackTrace, true);
                    this._Log.WriteLine("PdmNode.GetChecksumStringFromXmlElement -> returning '" + KeyString + "'", true);
                }
            }
            return KeyString;
        }
        /// <summary>
        /// Logs each child as name and keyed_name, or its text when the keyed name is empty.
        /// </summary>
        public void PrintItemAttributes()
        {
            if (this._Item == null)
            {
                this.Log("PdmNode.PrintItemAttribtes -> _Item == null !");
                return;
            }
            if (this._Item.isError())
            {
                this.Log("PdmNode.PrintItemAttribtes -> _Item.isError() !");
                return;
            }
            XmlElement itemElem = this.InternalItem.node;
            if (itemElem == null)
            {
                this.Log("PdmNode.PrintItemAttribtes -> _Item is not a valid XmlElement !");
                return;
            }
            foreach (XmlNode childNode in itemElem.ChildNodes)
            {
                XmlElement currentItemXmlNode = childNode as XmlElement;
                if (null != currentItemXmlNode)
                {
                    string currentVal = currentItemXmlNode.GetAttribute("keyed_name");
                    if (this._ArasUtilObj.IsNullOrEmpty(currentVal))
                    {
                        currentVal = currentItemXmlNode.InnerText;
                    }
                    this.Log("Attribute:'" + currentItemXmlNode.Name + "' / '" + currentVal + "'");
                }
            }
            this.Log("");
        }
        /// <summary>
        /// Add a key / value pair to the PDM attribute dictionary.
        /// </summary>
        /// <param name="Name"></param>
        /// <param name="Value"></param>
        /// <param name="CheckForExistingValue"></param>
        public void AddPdmAttribute(string Name, string Value, bool CheckForExistingValue = false)
        {
            // Without the check, Add throws on an existing name; with it, a non-empty value
            // replaces and an empty one keeps the old value.
            if (CheckForExistingValue)
            {
                //test if there already is an entry for the current property
                if (this._PdmAttrDict.ContainsKey(Name))
                {
                    //at this point, there ist not only a key but also a possibly empty value
                    PdmAttrValue existingEntry = this._PdmAttrDict[Name];
                    //do not overwrite existing non-empty values
                    if (!(string.IsNullOrEmpty(Value)))
                    {
                        this._Log.WriteLine("PdmNode.AddPdmAttribute -> '" + Name + "': replacing '" + ((existingEntry == null) ? null : existingEntry.ToString()) + "' with '" + Value + "'", true);
                        this._PdmAttrDict[Name] = new PdmAttrValue(Value);
                    }
                    else
                    {
                        this._Log.WriteLine("PdmNode.AddPdmAttribute -> '" + Name + "': keeping existing value '" + ((existingEntry == null) ? null : existingEntry.ToString()) + "' because '" + Value + "' is empty.", true);
                    }
                }
                else
                {
                    this._PdmAttrDict.Add(Name, new PdmAttrValue(Value));
                }
            }
            else
            {
                //just add it since we are told to do that (new node)
                this._PdmAttrDict.Add(Name, new PdmAttrValue(Value));
            }
        }
        /// <summary>
        /// Returns the dictionary that contains the PDM object attributes (from a PDM system through the privileged script).
        /// </summary>
        /// <returns></returns>
        public IDictionary<string, PdmAttrValue> GetPdmAttributes()
        {
            // Always rebuilds before returning, so the returned dictionary reflects the item at
            // call time.
            this.BuildAttributeDictionary(null, true);
            return this._PdmAttrDict;
        }
        /// <summary>
        /// Simple getter function.
        /// </summary>
        /// <param name="Name"></param>
        /// <returns></returns>
        public string GetPdmAttrVal(string Name)
        {
            return this.InternalItem.getProperty(Name);
        }
        /// <summary>
        /// Returns the full dataset of information that represents the PdmClass including the PdmSubClass.
        /// </summary>
        /// <returns></returns>
        public virtual string GetPdmClass()
        {
            return GetPdmClass(false);
        }
        /// <summary>
        /// Returns the full dataset of information that represents the PdmMainClass followed by the PdmSubClass. If the property AlwaysAddSubClassToPdmClass is set false the PdmSubClass for File-Communication you get only the File class..
        /// </summary>
        /// <param name="AlwaysAddSubClassToPdmClass"></param>
        /// <returns></returns>
        public virtual string GetPdmClass(bool AlwaysAddSubClassToPdmClass)
        {
            string PdmMainClass = string.Empty;
            string PdmSubClass = string.Empty;
            this.GetPdmClassInformation(ref PdmMainClass, ref PdmSubClass);
            bool IsFile = PdmMainClass == this.GetSessionInfoObj().GetCadFileType();
            bool IsArasBomObject = PdmMainClass == this.GetSessionInfoObj().GetArasBomObjectType();
            bool IsCadStructure = PdmMainClass == this.GetSessionInfoObj().GetCadDocStructMainClass();
            bool IsArasBomStructure = PdmMainClass == this.GetSessionInfoObj().GetArasBomPartStructMainClass();
            bool IsDoc = PdmMainClass == this.GetSessionInfoObj().GetDocumentObjectType();
            // For these main classes, or when forced, the result is the path "/Main/Sub";
            // otherwise only the main class is returned even if a sub class exists.
            if (IsFile || IsArasBomObject || IsCadStructure || IsDoc || IsArasBomStructure || AlwaysAddSubClassToPdmClass)
            {
                //CAD Doc && File  && Part
                if (!(PdmSubClass == string.Empty))
                {
                    return "/" + PdmMainClass + "/" + PdmSubClass;
                }
                else
                {
                    return PdmMainClass;
                }
            }
            else
            {
                //Part
                return PdmMainClass;
            }
        }
        /// <summary>
        /// Simple getter function.
        /// </summary>
        /// <returns></returns>
        public string GetPdmMainClass()
        {
            string PdmMainClass = string.Empty;
            string PdmSubClass = string.Empty;
            this.GetPdmClassInformation(ref PdmMainClass, ref PdmSubClass);
            return PdmMainClass;
        }
        /// <summary>
        /// Get the PDM main class and sub class.
        /// </summary>
        /// <param name="PdmMainClass"></param>
        /// <param name="PdmSubClass"></param>
        public void GetPdmClassInformation(ref string PdmMainClass, ref string PdmSubClass)
        {
            string ClassificationIndicator = string.Empty;
            this.GetPdmClassInformation(ref PdmMainClass, ref PdmSubClass, ref ClassificationIndicator);
        }
        /// <summary>
        /// Get the PDM class information from a PDM object and prepare the output.
        /// </summary>
        /// <param name="PdmMainClass"></param>
        /// <param name="PdmSubClass"></param>
        /// <param name="PdmClassInfo"></param>
        /// <returns></returns>
        public string GetPdmClassInformation(ref string PdmMainClass, ref string PdmSubClass, ref string PdmClassInfo)
        {
            // The class parts are computed once and cached; an empty main class marks the cache as
            // unfilled, so a node whose main class resolves to empty recomputes on every call.
            if (this._PdmMainClass == string.Empty)
            {
                this._PdmClass = this.GetPdmClassInternal();
                this._PdmNodeUtilObj.GetPdmClassInformation(this._PdmClass, ref this._PdmMainClass, ref this._PdmSubClass, ref this._PdmClassInfo);
            }
            PdmMainClass = this._PdmMainClass;
            PdmSubClass = this._PdmSubClass;
            PdmClassInfo = this._PdmClassInfo;
            return this._PdmClass;
        }
        /// <summary>
        /// Returns the full dataset of information that represents the PdmMainClass followed by the PdmSubClass (if configured).
        /// </summary>
        /// <returns></returns>
        protected string GetPdmClassInternal()
        {
            XmlElement itemElem = this.InternalItem.node;
            if (itemElem == null)
            {
                // Without an XML node no class can be derived, and every class-based step fails.
                this.Log("GetPdmClassInternal InternalItem:" + this.InternalItem.ToString());
                this.Log("PdmNode.GetPdmClassInternal -> _Item is not a valid XmlElement, returning no type !");
                throw new PwbInternalSrvExc("Item is not a valid XmlElement, returning no type.");
            }
            string itemType = itemElem.GetAttribute("type");
            //see if you need to omit the classification
            if (_PdmSessionInfo.IgnoreClassificationForType(itemType))
                return itemType;

            //see if there is classification information available anyway
            string pdmClassInfo1 = this._XmlUtilObj.GetFirstXmlNodeValue(itemElem, "classification");
            // A classification without a leading slash is turned into a full path, e.g. type
            // "Part" with "Mechanical" gives "/Part/Mechanical".
            if (!(this._ArasUtilObj.IsNullOrEmpty(pdmClassInfo1))
                && (!(pdmClassInfo1.StartsWith("/"))))
            {
                pdmClassInfo1 = "/" + itemElem.GetAttribute("type") + "/" + pdmClassInfo1;
            }
            // Without any classification the item type alone is the class.
            if (this._ArasUtilObj.IsNullOrEmpty(pdmClassInfo1))
            {
                pdmClassInfo1 = itemType;
            }
            return pdmClassInfo1;
        }
        /// <summary>
        /// Get the value of a special attribute.
        /// </summary>
        /// <param name="AttrName"></param>
        /// <returns></returns>
        public KeyValuePair<string, string> GetPwbInfoAttributeValue(string AttrName)
        {
            if (this._PwbInfoAttrHashtable.ContainsKey(AttrName))
            {
                return this._PwbInfoAttrHashtable[AttrName];
            }
            else
            {
                // An unknown name yields the default pair with null key and value, not an
                // exception.
                return new KeyValuePair<string, string>();
            }
        }
        /// <summary>
        /// Add a special attribute that contains product specific information in the XML doc.
        /// </summary>
        /// <param name="Name"></param>
        /// <param name="Value"></param>
        protected void AddPwbInfoAttribute(string Name, string Value)
        {
            this.AddPwbInfoAttribute(Name, Value, string.Empty);
        }
        /// <summary>
        /// Modify an existing entry. 
        /// </summary>
        /// <param name="Name"></param>
        /// <param name="Value"></param>
        protected void UpdatePwbInfoAttribute(string Name, string Value)
        {
            this.UpdatePwbInfoAttribute(Name, Value, string.Empty);
        }
        /// <summary>
        /// Remove an existing entry.
        /// </summary>
        /// <param name="Name"></param>
        protected void RemovePwbInfoAttribute(string Name)
        {
            if (this._PwbInfoAttrHashtable.ContainsKey(Name))
            {
                this._PwbInfoAttrHashtable.Remove(Name);
            }
        }
        /// <summary>
        /// Modify an existing entry including the update direction.
        /// </summary>
        /// <param name="Name"></param>
        /// <param name="Value"></param>
        /// <param name="UpdateDirection"></param>
        protected void UpdatePwbInfoAttribute(string Name, string Value, string UpdateDirection)
        {
            if (this._PwbInfoAttrHashtable.ContainsKey(Name))
            {
                this._PwbInfoAttrHashtable[Name] = new KeyValuePair<string, string>(Value, UpdateDirection);
            }
            else
            {
                this._PwbInfoAttrHashtable.Add(Name, new KeyValuePair<string, string>(Value, UpdateDirection));
            }
        }
        /// <summary>
        /// Add a special attribute that contains product specific information in the XML doc.
        /// </summary>
        /// <param name="Name"></param>
        /// <param name="Value"></param>
        /// <param name="UpdateDirection"></param>
        protected void AddPwbInfoAttribute(string Name, string Value, string UpdateDirection)
        {
            this._PdmNodeUtilObj.AddPwbInfoAttribute(Name, Value, UpdateDirection, ref this._PwbInfoAttrHashtable);
        }
        /// <summary>
        /// Simple wrapper function.
        /// </summary>
        /// <param name="StringToWrite"></param>
        protected void Log(string StringToWrite)
        {
            if (this._Log != null)
            {
                this._Log.WriteLine(StringToWrite, true);
            }
        }
        /// <summary>
        /// Simple getter.
        /// </summary>
        /// <returns></returns>
        public PdmSessionInfo GetSessionInfoObj()
        {
            // Throws instead of returning null, so callers can use the result directly.
            if (this._PdmSessionInfo == null)
            {
                this._Log.WriteLine("PdmNode.GetSessionInfo -> _PdmSessionInfo == null !", true);
                throw new PwbInternalSrvExc("PdmSessionInfo does not exist.");
            }
            return this._PdmSessionInfo;
        }
        /// <summary>
        /// Refreshs the item and turns _IsDataLoaded flag to false that the building of the full attribute dictionary happens later on, when requested.
        /// </summary>
        public void Refresh()
        {
            // The item is fetched again and the load flag cleared, so the next PrepareXml preloads
            // again.
            var newItem = this._Innovator.getItemById(this._Item.getType(), this._Item.getID());
            this.ArasUtilObj.CheckItem(newItem, "Object of type '" + this._Item.getType() + "' does not exist.");
            this._Item = newItem;
            this._IsDataLoaded = false;
        }
        /// <summary>
        /// Creates an internal XML object from the node information.
        /// </summary>
        protected abstract void InitXml();
        /// <summary>
        /// Adds all the data relevant for the local XML representation to the dictionary.
        /// </summary>
        /// <returns></returns>
        protected abstract void AddSpecificAttributes();
        /// <summary>
        /// Method must be implemented by the inheriting types.
        /// </summary>
        protected abstract void AddSpecificPwbInfoAttributes();

        /// <summary>
        /// Abstract method to allow individual (AML / IOM-based) checks within specific node instances.
        /// Currently used for down-check purposes when structures are being reconnected. 
        /// </summary>
        /// <param name="IsEditAllowed"></param>
        /// <returns></returns>
        protected abstract bool CheckEditAllowedInContext(bool IsEditAllowed);
        /// <summary>
        /// True if the node instance is a relation.
        /// </summary>
        /// <returns></returns>
        public abstract bool IsRelation();
        /// <summary>
        /// True when the node instance is a part and marked as a standard/catalogue part.
        /// </summary>
        /// <returns></returns>
        public abstract bool IsStandardPart();
        /// <summary>
        /// True if the node instance has is_family_part flag equal to 'true'.
        /// </summary>
        /// <returns></returns>
        /// Normally it would be called IsFamilyMember, but the property 
        /// is_family_part already exists, hence the naming.
        public abstract bool IsFamilyPart();
        /// <summary>
        /// True if the node instance has is_family_template flag equal to 'true'.
        /// </summary>
        /// <returns></returns>
        public abstract bool IsFamilyTemplate();
        /// <summary>
        /// True if the node instance has is_template_file flag equal to 'true'.
        /// </summary>
        /// <returns></returns>
        public abstract bool IsTemplateFile();
        /// <summary>
        /// Sets the is_family_part flag (passed as parameter) of the node instance object (and hence, later on, the xml).
        /// </summary>
        /// <param name="IsFamilyPart"></param>
        public abstract void SetFamilyPartInfoFlag(bool IsFamilyPart);
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Text;
using System.Security;
using Aras.IOM;
using Aras.Server.Core;
using Aras.Server.Security;

using PwbArasCommon;
using PdmActions;
using CadSync;

namespace PwbServerAddin.Base
{
    /// <summary>
    /// IOM helper methods.
    /// </summary>
    /// <remarks>ArasUtil is used for Aras item manipulation.
    /// All manipulation methods create AML item query/request and call 
    /// conn.IOM.applyItem! These methods know Aras IOM/AML! They are not called 
    /// directly by the PDM system.</remarks>
    partial class ArasUtil : ArasUtilities
    {
        /// <summary>
        /// Session this utility reads configuration, caches and permissions from; may be null, and
        /// several methods then skip caching or throw.
        /// </summary>
        readonly PdmSessionInfo _PdmSessionInfoObject;

        /// <summary>
        /// Logger that may be null; the private Log helper checks for that, but methods calling
        /// _Log.WriteLine directly do not.
        /// </summary>
        readonly TempFileWriter _Log;

        /// <summary>
        /// Pdm session info object this utility works with.
        /// </summary>
        public PdmSessionInfo SessionInfo
        {
            get { return _PdmSessionInfoObject; }
        }

        /// <summary>
        /// Create new ArasUtil object.
        /// </summary>
        /// <param name="PdmSessionInfoObject">Pdm session info object used to specifically
        /// log information on test and experimental variables</param>
        public ArasUtil(PdmSessionInfo PdmSessionInfoObject)
            : this(PdmSessionInfoObject, null)
        {
            // The chained constructor has already set both fields, so these lines replace the null
            // logger with the session's temp file writer whenever a session is given.
            _PdmSessionInfoObject = PdmSessionInfoObject;
            if (PdmSessionInfoObject != null)
            {
                _Log = PdmSessionInfoObject.GetTempFileWriter();
            }
        }

        //! @name Dictionaries
        //@{
        /// <summary>
        /// Dictionary that converts the Item ID to the Database table name
        /// </summary>
        readonly IDictionary<string, string> ItemIdToDbTableName = new  
            Dictionary<string, string>()
            {
                {
                    "Part",
                    "PART"
                },
                {
                    "Part BOM",
                    "PART_BOM"
                },
                {
                    "BOM Instance",
                    "BOM_INSTANCE"
                },
                {
                    "CAD",
                    "CAD"
                },
                {
                    "Part CAD",
                    "PART_CAD"
                },
                {
                    "CAD Structure", 
                    "CAD_STRUCTURE"
                },
                {
                    "CAD Instance",
                    "CAD_INSTANCE"
                }
            };
        //@}

        readonly XmlUtils XmlUtilsObj = new XmlUtils();

        /// <summary>
        /// Shared document reused by the list overload of LoadXmlToItem, so each call replaces the
        /// previous content and concurrent calls on one instance would interfere.
        /// </summary>
        readonly XmlDocument ItemXmlDoc = new XmlDocument();

        /// <summary>
        /// Create new ArasUtil object with an explicit logger.
        /// </summary>
        /// <param name="PdmSessionInfoObject">Pdm session info object</param>
        /// <param name="Log">Utility file writer and logger</param>
        public ArasUtil(PdmSessionInfo PdmSessionInfoObject, TempFileWriter Log)
        {
            _PdmSessionInfoObject = PdmSessionInfoObject;
            _Log = Log;
        }

        /// <summary>
        /// Reads type and id from an XML node
        /// </summary>
        /// <param name="XmlNodeObj">XmlNode object retrieved from XML message in XmlObject variable</param>
        /// <param name="TypeStr">Type string</param>
        /// <param name="IdStr">Id string</param>
        public void GetTypeAndIdFromXmlNode(XmlNode XmlNodeObj, out string TypeStr, out string IdStr)
        {
            XmlElement XmlParentNode = XmlNodeObj as XmlElement;
            TypeStr = XmlParentNode.GetAttribute("type");
            IdStr = XmlParentNode.GetAttribute("id");

            // When the id attribute yields no usable value, the element's text content is taken as
            // the id instead.
            if (IsNullOrEmpty(IdStr))
            {
                IdStr = XmlParentNode.InnerText;
            }
        }

        /// <summary>
        /// Appends the Xml document to the item
        /// </summary>
        /// <param name="ItemXmlStr">Xml representation of the item (including its relationships)</param>
        /// <param name="InnovatorObj">Aras Innovator connection object</param>
        /// <param name="NewItem">Output item</param>
        public void LoadXmlToItem(string ItemXmlStr, Innovator InnovatorObj, ref Item NewItem)
        {
            if (InnovatorObj == null) {
                throw new ArgumentNullException("InnovatorObj");
            }
            // Each call loads into its own document, so items gathered earlier keep their content.
            XmlDocument ItemXmlDoc = new XmlDocument();
            ItemXmlDoc.InnerXml = ItemXmlStr;
            Item ThisItemXml = InnovatorObj.getItemInDom(ItemXmlDoc);
            // A null reference receives the new item; otherwise the new item is appended so the
            // caller gathers several items in one object.
            if (NewItem == null)
            {
                NewItem = ThisItemXml;
            }
            else
            {
                NewItem.appendItem(ThisItemXml);
            }
        }

        /// <summary>
        /// Appends the Xml document to the item list
        /// </summary>
        /// <param name="ItemXmlStr">Xml representation of the item (including its relationships)</param>
        /// <param name="InnovatorObj">Aras Innovator connection object</param>
        /// <param name="NewItemList">Output items list</param>
        public void LoadXmlToItem(string ItemXmlStr, Innovator InnovatorObj, ref List<Item> NewItemList)
        {
            if (InnovatorObj == null)
            {
                throw new ArgumentNullException("InnovatorObj");
            }
            ItemXmlDoc.InnerXml = ItemXmlStr;
            Item ThisItemXml = InnovatorObj.getItemInDom(ItemXmlDoc);
            NewItemList.Add(ThisItemXml);
        }

        /// <summary>
        /// Sets dialog response attributes as properties of an item object.
        /// </summary>
        /// <param name="InnovatorObj">Aras Innovator connection object</param>
        /// <param name="DialogAttrs">Dictionary populated from server dialog response xml.</param>
        public Item DialogAttrsDictionaryToItem(Innovator InnovatorObj, IDictionary<string, string> DialogAttrs)
        {
            Item ItemObj = InnovatorObj.newItem();
            foreach ( KeyValuePair<string, string> KeyAndValue in DialogAttrs)
            {
                string KeyText = KeyAndValue.Key;
                string Value = KeyAndValue.Value;

                // Keys without a usable value are skipped because a property needs a name.
                if (IsNullOrEmpty(KeyText)) continue;

                try
                {
                    // Values without a usable value are stored as empty strings rather than left
                    // out, so the property still appears on the item.
                    ItemObj.setProperty(KeyText, IsNullOrEmpty(Value) ? "" : Value);
                }
                catch (Exception)
                {
                    // setProperty can reject names with spaces, so the retry uses underscores,
                    // e.g. "part number" becomes "part_number"; a second failure propagates to the
                    // caller.
                    KeyText = KeyText.Replace(' ', '_');
                    ItemObj.setProperty(KeyText, Value);
                }
            }
            return ItemObj;
        }

        /// <summary>
        /// Converts an XmlElement into an Innovative item
        /// </summary>
        /// <param name="xmlElem">Xml element representing the item with its properties as children</param>
        /// <returns>String representation of the Innovator item</returns>
        public string XmlElemToInnovItemString(XmlElement xmlElem)
        {
            var dialogAttrsDict = XmlUtilsObj.ReadAttributes(xmlElem, null, null, false);
            // The session's environment value is passed as the Innovator connection, so this
            // method needs a non-null session.
            var innovatorItem = DialogAttrsDictionaryToItem(_PdmSessionInfoObject.GetEnvironmentAttributeValues(), dialogAttrsDict);
            return innovatorItem.ToString();
        }

        /// <summary>
        /// Sets dialog response attributes as properties of an item object.
        /// </summary>
        /// <param name="InnovatorObj">Aras Innovator connection object</param>
        /// <param name="DialogAttrs">Dictionary instance populated from server dialog response xml.</param>
        public Item DialogAttrsDictionaryToItem(Innovator InnovatorObj, IDictionary<string, QueryResult> DialogAttrs)
        {
            Item ItemObj = InnovatorObj.newItem();
            foreach ( KeyValuePair<string, QueryResult> KeyAndValue in DialogAttrs)
            {
                string KeyText = KeyAndValue.Key;
                // Only the type name of each query result is stored, not its content.
                string Value = KeyAndValue.Value.TypeName();

                if (IsNullOrEmpty(KeyText) || IsNullOrEmpty(Value)) continue;

                ItemObj.setProperty(KeyText, Value);
            }
            return ItemObj;
        }


        /// <summary>
        /// Sets dialog response attributes as properties of an item object.
        /// </summary>
        /// <param name="InnovatorObj">Aras Innovator connection object</param>
        /// <param name="DialogAttrs">Dictionary populated from server dialog response xml.</param>
        public Item DialogStringListAttrsDictionaryToItem(Innovator InnovatorObj, IDictionary<string, List<string>> DialogAttrs)
        {
            Item ItemObj = InnovatorObj.newItem();
            // Lists are joined with "@", e.g. ["A","B","C"] becomes "A@B@C";
            // DialogStringListAttrsItemToDictionary splits on the same character.
            String MultiValueItemDelimiter = "@";
            foreach ( KeyValuePair<string, List<string>> KeyAndValue in DialogAttrs)
            {
                StringBuilder MultiValueItemValueBuilder = new StringBuilder();
                for (int i = 0; i < KeyAndValue.Value.Count ; i++)
                {
                    MultiValueItemValueBuilder.Append(KeyAndValue.Value[i]);
                    if (i < KeyAndValue.Value.Count - 1)
                    {
                        MultiValueItemValueBuilder.Append(MultiValueItemDelimiter);
                    }
                }

                string KeyText = KeyAndValue.Key;
                ItemObj.setProperty(KeyText, MultiValueItemValueBuilder.ToString());
            }
            return ItemObj;
        }

        /// <summary>
        /// Parses Aras item properties including relationship properties
        /// and stores them in a dictionary with attribute name as key and 
        /// attribute string value as value.
        /// </summary>
        /// <param name="DialogItemObj">Dialog item object to be scanned for atribs to be put into the returned dictionary.</param>
        /// <remarks>Leaves out repeating properties for the time being.</remarks>
        public IDictionary<string, List<string>> DialogStringListAttrsItemToDictionary(Item DialogItemObj)
        {
            // get a dictionary with the Item properties to begin with
            IDictionary<string, string> DialogItemObjDict = DialogAttrsItemToDictionary(DialogItemObj);

            String MultiValueItemDelimiter = "@";
            IDictionary<string, List<string>> AssyainDialogDict = new Dictionary<string, List<string>>();
            foreach ( var ItemObjDictEntry in DialogItemObjDict)
            {
                List<string> MultiValueItemValueStringList = new List<string>();
                // An "@" inside a value cannot be told apart from the delimiter, so "A@B" always
                // comes back as two entries; an empty value gives a one-entry list holding "".
                var PropertyValueArray = ItemObjDictEntry.Value.Split(MultiValueItemDelimiter.ToCharArray());
                foreach (string EachItem in PropertyValueArray)
                {
                    MultiValueItemValueStringList.Add(EachItem);
                }
                AssyainDialogDict.Add(ItemObjDictEntry.Key, MultiValueItemValueStringList);
            }
            return AssyainDialogDict;
        }


        /// <summary>
        /// Parses Aras item properties including relationship properties
        /// and stores them in a dictionary with attribute name as key and 
        /// attribute string value as value.
        /// </summary>
        /// <param name="dialogItemObj">Dialog item object to be scanned for atribs to be put into the returned dictionary.</param>
        /// <remarks>Leaves out repeating properties for the time being.</remarks>
        public IDictionary<string, string> DialogAttrsItemToDictionary(Item dialogItemObj)
        {
            if (dialogItemObj == null)
            {
                // A null item yields an empty dictionary instead of an exception so callers can
                // iterate without checking.
                this.Log("ArasUtil.DialogAttrsItemToDictionary -> dialogItemObj == null !");
                return new Dictionary<string, string>();
            }

            //
            // get all dialog item's properties into a list
            //
            List<string> AttrNameList = new List<string>();
            XmlElement ItemObjXmlElem = dialogItemObj.node;
            if (ItemObjXmlElem != null)
            {
                // Only element children are property names; text and comment nodes are ignored.
                foreach(XmlNode child in ItemObjXmlElem.ChildNodes)
                {
                    var AsElement = child as XmlElement;
                    if (AsElement != null)
                    {
                        string AttrName = AsElement.Name;
                        AttrNameList.Add(AttrName);
                    }
                }
            }
            //
            // populate the dictionary with the found dialog item's properties
            //
            IDictionary<string, string> DialogAttrsDictionary = new Dictionary<string, string>();
            foreach (var AttrName in AttrNameList)
            {
                string AttrValue = dialogItemObj.getProperty(AttrName);
                // Add throws on a duplicate name, so an item with two child elements of the same
                // name makes this method fail.
                DialogAttrsDictionary.Add(AttrName, AttrValue);
            }

            return DialogAttrsDictionary;
        }


        /// <summary>
        /// Fills dictionary with string values taken from dialog item element
        /// </summary>
        /// <param name="ItemXmlString">Xml item to be parsed</param>
        /// <returns>Dictionary object with string value entries taken from dialog item element</returns>
        public IDictionary<string, string> DialogAttrsStringToDictionary(string ItemXmlString)
        {
            // A local document, unlike the shared field, so this method does not disturb
            // LoadXmlToItem.
            XmlDocument ItemXmlDoc = new XmlDocument();
            ItemXmlDoc.LoadXml(ItemXmlString);
            return GetChildElementsAttributePairsFromParentElement(ItemXmlDoc.DocumentElement);
        }

        /// <summary>
        /// Returns all the attribute pairs of child elements within a parent element
        /// </summary>
        /// <param name="ParentElement">Xml element starting point for lookup of children</param>
        /// <returns>Dictionary object with child element names and their text value pairs</returns>
        private IDictionary<string, string> GetChildElementsAttributePairsFromParentElement(XmlElement ParentElement)
        {
            IDictionary<string, string> DialogAttrsDictionary = new Dictionary<string, string>();
            if (ParentElement != null)
            {
                foreach (var child in ParentElement.ChildNodes)
                {
                    var XmlChildElement = child as XmlElement;
                    if (XmlChildElement != null)
                    {
                        string AttrName = XmlChildElement.Name;
                        string AttrValue = XmlChildElement.InnerText;

                        // Add throws on duplicate child element names.
                        DialogAttrsDictionary.Add(AttrName, AttrValue);
                    }
                }
            }
            return DialogAttrsDictionary;
        }

        /// <summary>
        /// Retrieves Item generation info for the given Item.
        /// </summary>
        /// <param name="InnovatorObj">Aras Innovator connection object</param>
        /// <param name="ItemType">Item type for the item to query</param>
        /// <param name="ItemId">Item ID of the item to query</param>
        /// <param name="OriginalGeneration">Generation of the original item returned from query</param>
        /// <param name="NewestGeneration">Newest item generation that is available for the given Item</param>
        /// <param name="AmlString">Innovator query used to retrieve the item</param>
        /// <returns>Aras Innovator item retrieved from the query</returns>
        public Item GetItemGenerationInfo(Innovator InnovatorObj, string ItemType, string ItemId, ref string OriginalGeneration, ref string NewestGeneration, out string AmlString)
        {
            Item OriginalItem = InnovatorObj.getItemById(ItemType, ItemId);
            // Fails early on a missing item so the generation lookup below always has a real item.
            this.RequireItem(OriginalItem, "Object of type '" + ItemType + "' does not exist.", null);

            return GetItemGenerationInfo(InnovatorObj, OriginalItem, ref OriginalGeneration, ref 
                NewestGeneration, out AmlString);
        }

        /// <summary>
        /// Retrieves Item generation info for the given Item.
        /// </summary>
        /// <param name="InnovatorObj">Aras Innovator connection object</param>
        /// <param name="OriginalItem">Item to query</param>
        /// <param name="OriginalGeneration">Generation of the original item returned from query</param>
        /// <param name="NewestGeneration">Newest item generation that is available for the given Item</param>
        /// <param name="AmlString">Innovator query used to retrieve the item</param>
        /// <returns>Aras Innovator item retrieved from the query</returns>
        public Item GetItemGenerationInfo(Innovator InnovatorObj, Item OriginalItem, 
            ref string OriginalGeneration, ref string NewestGeneration, out string AmlString, string selectString = null)
        {
            OriginalGeneration = OriginalItem.getProperty("generation");

            // Uses the session cache, so the returned generation can be whatever was cached
            // earlier rather than a fresh server value.
            Item NewestGenerationItem = GetNewestGenerationOfItem(InnovatorObj, OriginalItem, out AmlString, true, selectString);

            NewestGeneration = NewestGenerationItem.getProperty("generation");

            return NewestGenerationItem;
        }

        /// <summary>
        /// Get a specific generation of an item
        /// </summary>
        /// <param name="InnovatorObj">Aras Innovator connection object</param>
        /// <param name="OriginalItem">Item to retrieve</param>
        /// <param name="Generation">Generation of the object to check</param>
        /// <param name="OriginalGeneration">Generation of the original item returned from query</param>
        /// <param name="AmlString">Innovator query used to retrieve the item</param>
        /// <returns>Aras Innovator item retrieved from the query</returns>
        public Item GetItemWithGeneration(Innovator InnovatorObj, Item OriginalItem, string Generation,
            ref string OriginalGeneration, out string AmlString)
        {
            OriginalGeneration = OriginalItem.getProperty("generation");

            Item GenerationItem = InnovatorObj.newItem(OriginalItem.getType(), "get");
            GenerationItem.setProperty("config_id", OriginalItem.getProperty("config_id"));
            GenerationItem.setProperty("generation", Generation);

            AmlString = GenerationItem.node.OuterXml;
            Item ThisGenerationItem = GenerationItem.apply();

            // A failed or empty lookup falls back to the original item, so callers cannot tell
            // "not found" from success except by comparing generations.
            if ((ThisGenerationItem == null) || ThisGenerationItem.isError())
                return OriginalItem;

            return ThisGenerationItem;
        }

        /// <summary>
        /// Update the newest generation retrieved in a cache dictionary
        /// </summary>
        /// <param name="InnovatorObj">Aras Innovator connection object</param>
        /// <param name="ItemWithNewGeneration">Item holding the newest generation</param>
        public void UpdateNewestGenerationOfItem(Innovator InnovatorObj, Item ItemWithNewGeneration)
        {
            // The cache is keyed by config_id, which all generations of an item share, so each
            // entry holds exactly one generation.
            string ConfigId = ItemWithNewGeneration.getProperty("config_id");

            Dictionary<string, Item> NewestItemsDictionary = null;
            if (_PdmSessionInfoObject != null)
            {
                NewestItemsDictionary = _PdmSessionInfoObject.itemsById;
            }

            if (NewestItemsDictionary != null)
            {
                // Overwrites any existing entry, unlike GetNewestGenerationOfItem, which only
                // adds.
                if (NewestItemsDictionary.ContainsKey(ConfigId))
                {
                    NewestItemsDictionary[ConfigId] = ItemWithNewGeneration;
                }
                else
                {
                    NewestItemsDictionary.Add(ConfigId, ItemWithNewGeneration);
                }
            }
        }

        /// <summary>
        /// Retrieves the newest generation of the given Item.
        /// </summary>
        /// <param name="InnovatorObj">Aras Innovator connection object</param>
        /// <param name="ItemWithOldGeneration">Object that will be updated with newest generation</param>
        /// <param name="AmlString">Innovator query used to retrieve the item</param>
        /// <returns>Aras Innovator item retrieved from the query</returns>
        public Item GetNewestGenerationOfItem(Innovator InnovatorObj, Item ItemWithOldGeneration, 
            out string AmlString, bool UseCacheHashtable = true ,string selectString = null)
        {
            string ConfigId = ItemWithOldGeneration.getProperty("config_id");
            // Without a config_id no newest generation can be looked up, so the given item is
            // returned and no query is reported.
            if (IsNullOrEmpty(ConfigId))
            {
                AmlString = "";
                return ItemWithOldGeneration;
            }

            Dictionary<string, Item> NewestItemsDictionary = null;
            if (UseCacheHashtable)
            {
                if (_PdmSessionInfoObject != null)
                {
                    NewestItemsDictionary = _PdmSessionInfoObject.itemsById;
                }

                // A cache hit returns without a server call and leaves the AML string empty.
                if ((NewestItemsDictionary != null) && NewestItemsDictionary.ContainsKey(ConfigId))
                {
                    AmlString = "";
                    return NewestItemsDictionary[ConfigId];
                }
            }

            Item ItemWithNewGeneration = null;
            if (string.IsNullOrEmpty(selectString))
            {
                // Without a select list, the query on config_id alone returns the item's
                // generations as the server's default get returns them.
                ItemWithNewGeneration = InnovatorObj.newItem(ItemWithOldGeneration.getType(), "get");
                ItemWithNewGeneration.setProperty("config_id", ConfigId);
            }
            else
            {
                ItemWithNewGeneration = InnovatorObj.newItem();
                // With a select list the AML is built as text; the type, select list and config_id
                // go into it unescaped.
                ItemWithNewGeneration.loadAML("<Item type='" + ItemWithOldGeneration.getType() + "'" +
                    " action='get' select='" + selectString + "'><config_id condition='like'>" 
                    + ConfigId + "</config_id></Item>");
            }

            AmlString = ItemWithNewGeneration.node.OuterXml;
            
            Item ThisItemWithNewGeneration = ItemWithNewGeneration.apply();
            // On error the old item is returned and nothing is cached, so a later call queries
            // again.
            if ((ThisItemWithNewGeneration == null) || ThisItemWithNewGeneration.isError())
                return ItemWithOldGeneration;

            if (UseCacheHashtable && NewestItemsDictionary != null)
            {
                // Add, not assignment: this runs only after a cache miss, so the key is absent at
                // this point.
                NewestItemsDictionary.Add(ConfigId, ThisItemWithNewGeneration);
            }
            
            return ThisItemWithNewGeneration;
        }

        /// <summary>
        /// Check if INTERNAL PWB IOM ITEM exists
        /// </summary>
        /// <param name="InnovatorObj">Aras Innovator connection object</param>
        /// <param name="PdmClass">PDM class value</param>
        /// <param name="IdString">Item ID</param>
        /// <returns>true if item exists</returns>
        public bool ItemExists(Innovator InnovatorObj, string PdmClass, string IdString)
        {
            Item LookupItem = InnovatorObj.getItemById(PdmClass, IdString);
            // A missing item comes back as an error item, so both null and error mean "does not
            // exist".
            return (null != LookupItem && false == LookupItem.isError());
        }


        /// <summary>
        /// Check if internal PWB IOM Item exists
        /// </summary>
        /// <param name="InnovatorObj">Aras Innovator connection object</param>
        /// <param name="CadFileType">CAD file item type</param>
        /// <param name="PdmClass">PDM class value</param>
        /// <param name="Classification">Classification value</param>
        /// <param name="Name">Item name value</param>
        /// <param name="Id">Item ID to exclude</param>
        /// <returns>true if item exists by name</returns>
        public bool ExistsByName(Innovator InnovatorObj, string CadFileType, string PdmClass, string Classification, string Name, string Id)
        {
            Item LookupItem = InnovatorObj.newItem(PdmClass, "get");
            string keyAttrName = "name";
                // Only current generations with this name count, and the item with the given Id is
                // excluded, so an item is not matched against itself.
                LookupItem.setProperty(keyAttrName, Name);
            if (null != Classification) LookupItem.setProperty("classification", Classification);
            LookupItem.setProperty("is_current", "1");

            if (null != Id)
            {
                LookupItem.setProperty("id", Id);
                LookupItem.setPropertyCondition("id", "ne");
            }

            Item ResultItem = LookupItem.apply();

            // Error code "0" is the IOM "no items found" result; any other error, including a real
            // failure, is reported as a match.
            if (ResultItem.isError() && "0" == ResultItem.getErrorCode())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Creates a PDM item locked by the current user, defined by its type and attrbutes as dictionary.
        /// </summary>
        /// <param name="InnovatorObj">Aras Innovator connection object</param>
        /// <param name="PdmClass">Class of empty PDM item</param>
        /// <param name="Attributes">Dictionary with parameters for Add item Query.</param>
        /// <param name="AmlString">Innovator query used to create the item</param>
        /// <returns>PDM item that was created</returns>
        public Item CreateLockedItem(Innovator InnovatorObj,
            string CadFileType,
            string PartType,
            string AuthoringTool,
            string ExternalOwnerAttrName, 
            string ExternalOwnerAttrValue,
            string PdmClass, 
            IDictionary<string, string> Attributes, 
            out string AmlString,
            bool CheckAttributeValueLength = false,
            PdmTypeInfo PdmTypeInfoObj = null)
        {
            // Only CAD file items get a default authoring tool, and an existing value is kept.
            if (PdmClass.Equals(CadFileType))
            {
                if (Attributes == null) {
                    Attributes = new Dictionary<string, string>();
                }
                if (!Attributes.ContainsKey("authoring_tool"))
                {
                    Attributes.Add("authoring_tool", AuthoringTool);
                }
            }

            // Attributes must be non-null here unless PdmClass equals CadFileType; the new item is
            // always marked as locked by the current user, overwriting any supplied value.
            if (Attributes.ContainsKey("locked_by_id"))
            {
                Attributes["locked_by_id"] = InnovatorObj.getUserID();
            }
            else
            {
                Attributes.Add("locked_by_id", InnovatorObj.getUserID());
            }


            //always add related part attr for CADs
            if (PdmClass.Equals(CadFileType) || PdmClass.Equals(PartType))
            {
                // Add throws if the caller's dictionary already holds this attribute name.
                Attributes.Add(ExternalOwnerAttrName, ExternalOwnerAttrValue);
            }

            return CreateItem(InnovatorObj, PdmClass, Attributes, out AmlString, CheckAttributeValueLength, PdmTypeInfoObj);
        }


        /// <summary>
        /// Creates a PDM item defined by its type, classification and attrbutes as dictionary.
        /// </summary>
        /// <param name="InnovatorObj">Aras Innovator connection object</param>
        /// <param name="Type">Class of empty PDM item</param>
        /// <param name="Classification">Classification of the item</param>
        /// <param name="Attributes">Dictionary with parameters for Add item Query.</param>
        /// <returns>PDM item that was created</returns>
        public Item CreateItem(Innovator InnovatorObj, string Type, string Classification, IDictionary<string, string> Attributes)
        {
            string cKey_Classification = "classification";
            if (Attributes.ContainsKey(cKey_Classification))
            {
                // The classification argument wins over one already in the dictionary, and the
                // caller's dictionary is changed.
                Attributes[cKey_Classification] = Classification;
            }
            else
            {
                Attributes.Add(cKey_Classification, Classification);
            }
            return CreateItem(InnovatorObj, Type, Attributes);
        }


        /// <summary>
        /// Creates a PDM item defined by its type and attrbutes as dictionary.
        /// </summary>
        /// <param name="InnovatorObj">Aras Innovator connection object</param>
        /// <param name="PdmClass">Class of empty PDM item</param>
        /// <param name="Attributes">Dictionary with parameters for Add item Query.</param>
        /// <returns>PDM item that was created</returns>
        public Item CreateItem(Innovator InnovatorObj, string PdmClass, IDictionary<string, string> Attributes)
        {
            bool CheckAttributeValueLength = false;
            PdmTypeInfo PdmTypeInfoObj = null;
            // Without a session, length checks are off and no type info is used.
            if (_PdmSessionInfoObject != null)
            {
                CheckAttributeValueLength = _PdmSessionInfoObject.IsCheckAttributeValueLength();
                PdmTypeInfoObj = _PdmSessionInfoObject.GetItemLoader();
            }

            return CreateItem(InnovatorObj, PdmClass, Attributes, out var AmlString, CheckAttributeValueLength, PdmTypeInfoObj);
        }

        /// <summary>
        /// Creates an AML Item based on the attributes added to the dictionary.
        /// </summary>
        /// <param name="InnovatorObj">Aras Innovator connection object</param>
        /// <param name="PdmClass">Class of empty PDM item</param>
        /// <param name="Attributes">Dictionary of attributes.</param>
        /// <param name="AmlString">Innovator query used to create the item</param>
        /// <param name="CheckAttributeValueLength">Boolean value to check attributes</param>
        /// <param name="PdmTypeInfoObj">Pdm type object</param>
        /// <returns>Pdm item</returns>
        public Item CreateItem(Innovator InnovatorObj, string PdmClass,
            IDictionary<string, string> Attributes, out string AmlString,
            bool CheckAttributeValueLength = false, PdmTypeInfo PdmTypeInfoObj = null)
        {
            using (var item = new TraceScope(
                    "ArasUtil.CreateItem",
                    _PdmSessionInfoObject,
                    true))
            {
                if (InnovatorObj == null) {
                    throw new PwbException("ArasUtil.CreateItem -> InnovatorObj == null !", "");
                }

                Item Request = InnovatorObj.newItem(PdmClass, "add");
                foreach (KeyValuePair<string, string> thisAttrib in Attributes)
                {
                    // PdmTypeInfoObj must be non-null when length checks are on; the first
                    // too-long value stops creation and its validation result is returned, with no
                    // request sent.
                    if (CheckAttributeValueLength)
                    {
                        Item ResultItem;
                        if (!PdmTypeInfoObj.ValidateStringLength(Request, thisAttrib.Key, thisAttrib.Value, Attributes, out ResultItem))
                        {
                            AmlString = "";
                            return ResultItem;
                        }
                    }
                    // Each attribute and its value are logged, so everything passed in ends up in
                    // the log file.
                    this.Log("ArasUtil.CreateItem -> adding attribute '" + thisAttrib.Key + "' / '" + thisAttrib.Value + "'");
                    Request.setProperty(thisAttrib.Key, thisAttrib.Value);
                }
                AmlString = Request.node.OuterXml;
                this.Log("ArasUtil.CreateItem -> AmlString:'" + AmlString + "'");

                item.WriteMessage("1");

                Item ResultItem2 = null;
                // Server exceptions are turned into error items so callers always get an item back
                // and check isError instead of catching.
                try
                {
                    ResultItem2 = Request.apply();
                    item.WriteMessage("1.1 - after Request.apply");
                }
                catch (PropertiesAreNotUniqueException e)
                {
                    ResultItem2 = GetResultErrorItemFromInnovSrvExc(InnovatorObj, e);
                }
                catch (InnovatorServerException e)
                {
                    ResultItem2 = GetResultErrorItemFromInnovSrvExc(InnovatorObj, e);
                }
                catch (Exception e)
                {
                    this.Log("ArasUtil.CreateItem -> caught exception:'" + e.Message + "'");
                    this.Log(e.StackTrace);
                    ResultItem2 = InnovatorObj.newError(e.Message);
                }

                return ResultItem2;
            }
        }

        /// <summary>
        /// Creates a method item with the cadClient property set to the current CAD client.
        /// </summary>
        public Item CreateMethodItem(string methodName)
        {
            var methodItem = this._PdmSessionInfoObject.GetEnvironmentAttributeValues().newItem("Method", methodName);
            methodItem.setProperty("cadClient", this._PdmSessionInfoObject.GetCadClient());
            return methodItem;
        }


        /// <summary>
        /// Updates an existing PDM item that is defined by its ID.
        /// </summary>
        /// <param name="InnovatorObj">Aras Innovator connection object</param>
        /// <param name="Id">Item ID</param>
        /// <param name="PdmClass">Item type</param>
        /// <param name="Attributes">Dictionary with parameters for update item Query.</param>
        /// <param name="CreateNewVersion">Boolean switch to create new version</param>
        /// <returns>Aras Innovator item updated</returns>
        public Item UpdateItem(Innovator InnovatorObj, string Id, string PdmClass,
            IDictionary<string, string> Attributes, bool CreateNewVersion)
        {
            Item OriginalItem = InnovatorObj.getItemById(PdmClass, Id);
            this.RequireItem(OriginalItem, "Object of type '" + PdmClass + "' does not exist.", null);

            if (CreateNewVersion)
            {
                this.RequireItem(OriginalItem, "ArasUtil.UpdateItem -> OriginalItem", null);

                if (OriginalItem.getLockStatus() == 1)
                {
                    UnlockItem(InnovatorObj, PdmClass, Id);
                }

                LockItem(InnovatorObj, PdmClass, Id);
            }

            Item Request = InnovatorObj.newItem(PdmClass, "update");
            if (!CreateNewVersion)
            {
                // version="0" tells the server to update in place instead of creating a new
                // generation.
                Request.setAttribute("version", "0");
            }
            Request.setID(Id);
            
            foreach (KeyValuePair<string, string> thisAttrib in Attributes)
            {
                Request.setProperty(thisAttrib.Key, thisAttrib.Value);
            }

            this.Log("ArasUtil.UpdateItem -> AML:'" + Request.node.OuterXml + "'");
            Item UpdateResultItem = Request.apply();
            this.RequireItem(UpdateResultItem, "ArasUtil.UpdateItem -> UpdateResultItem", null);

            return UpdateResultItem;
        }

        /// <summary>
        /// Create new generation of Pdm Object.
        /// </summary>
        public Item CreateNewGeneration(Innovator InnovatorObj, Item TargetItem, string AmlActionCreNewGen)
        {
            Item RequestCloud;
            // For "version", a minimal item holding only type and id is sent, so no other
            // properties of the target go with the request.
            if (AmlActionCreNewGen.Equals("version"))
            {
                RequestCloud = InnovatorObj.newItem(TargetItem.getType());
                RequestCloud.setID(TargetItem.getID());
            }
            else
            {
                RequestCloud = TargetItem;
            }

            try
            {
                return RequestCloud.apply(AmlActionCreNewGen);
            }
            catch (Exception e)
            {
                throw new PwbException("Problem with '" + AmlActionCreNewGen + "' (" + e.Message + ") !", "");
            }
        }

        /// <summary>
        /// Deletes an existing PDM item that is defined by its type and Obid.
        /// </summary>
        /// <param name="InnovatorObj">Aras Innovator connection object</param>
        /// <param name="PdmClass">Item type</param>
        /// <param name="Id">Item ID</param>
        /// <returns>Delete result item generated from request.apply()</returns>
        public Item DeleteItem(Innovator InnovatorObj, string PdmClass, string Id)
        {
            return DeleteItem(InnovatorObj, PdmClass, Id, "");
        }
            

        /// <summary>
        /// Deletes an existing PDM item that is defined by its type and Obid.
        /// </summary>
        /// <param name="InnovatorObj">Aras Innovator connection object</param>
        /// <param name="PdmClass">Item type</param>
        /// <param name="Obid">Item obid</param>
        /// <param name="DeleteAs">Alias name of user account that must be used to delete the object
        /// or empty string if impersonation must be avoided.</param>
        /// <returns>Delete result item generated from request.apply()</returns>
        public Item DeleteItem(Innovator InnovatorObj, string PdmClass, string Obid, string DeleteAs)
        {
            Item RemoveRelationshipResultItem = null;
            // Without an alias the delete runs as the current user.
            if (IsNullOrEmpty(DeleteAs))
            {
                RemoveRelationshipResultItem = SimpleAction(InnovatorObj, PdmClass, Obid, "delete");
            }
            else
            {
                Identity deleteIdentity = Identity.GetByName(DeleteAs);
                // The identity is revoked in finally only if granting worked, so a failed delete
                // never leaves the extra rights active.
                bool LoginSuccess = GrantIdentity(InnovatorObj, deleteIdentity);
                try
                {
                    RemoveRelationshipResultItem = SimpleAction(InnovatorObj, PdmClass, Obid, "delete");
                }
                finally
                {
                    if (LoginSuccess)
                    {
                        RevokeIdentity(InnovatorObj, deleteIdentity);
                    }
                }
            }
            return RemoveRelationshipResultItem;
        }

        /// <summary>
        /// Triggers locking of an existing PDM item that is defined by its ID.
        /// </summary>
        /// <param name="InnovatorObj">Aras Innovator connection object</param>
        /// <param name="PdmClass">Item type</param>
        /// <param name="Id">Item ID</param>
        /// <returns>Locked item</returns>
        public Item LockItem(Innovator InnovatorObj, string PdmClass, string Id)
        {
            Item ThisItem = InnovatorObj.getItemById(PdmClass, Id);
            RequireItem(ThisItem, "Object of type '" + PdmClass + "' does not exist.", null);

           return LockItem(InnovatorObj, ThisItem);
        }

        /// <summary>
        /// Triggers locking of an existing PDM item.
        /// </summary>
        /// <remarks>Already locked items are returned unchanged.</remarks>
        /// <param name="InnovatorObj">Aras Innovator connection object</param>
        /// <param name="ThisItem">Item to lock</param>
        /// <returns>Locked item</returns>
        public Item LockItem(Innovator InnovatorObj, Item ThisItem)
        {
            RequireItem(ThisItem, "ArasUtil.LockItem -> ThisItem", null);

            // don't lock locked items
            if (ThisItem.getLockStatus() == 1)
            {
                return ThisItem;
            }

            // While the session's permission flag is set (the standard-part lookup of a sync), old
            // generations may be locked; otherwise an error item is returned, not an exception.
            bool AA_SDK_EDIT_ACCESS_GRANTED = _PdmSessionInfoObject.IsPermissionFlagTwo();
            // don't lock old versions, but be sure this property is there
            if (!AA_SDK_EDIT_ACCESS_GRANTED && "0" == ThisItem.getProperty("is_current"))
            {
                return InnovatorObj.newError(ThisItem.getProperty("keyed_name", ThisItem.getID()) + " can not be locked because it is not current.");
            }

            ThisItem = SimpleAction(ThisItem, "lock");
            RequireItem(ThisItem);
            return ThisItem;
        }

        /// <summary>
        /// Triggers unlocking of an existing PDM item that is defined by its ID.
        /// </summary>
        /// <param name="InnovatorObj">Aras Innovator connection object</param>
        /// <param name="PdmClass">Item type</param>
        /// <param name="Id">Item ID</param>
        /// <returns>Unlocked item</returns>
        public Item UnlockItem(Innovator InnovatorObj, string PdmClass, string Id)
        {
            Item ThisItem = InnovatorObj.getItemById(PdmClass, Id);
            RequireItem(ThisItem, "Object of type '" + PdmClass + "' does not exist.", null);

            return UnlockItem(InnovatorObj, ThisItem);
        }

        /// <summary>
        /// Triggers unlocking of an existing PDM item.
        /// </summary>
        /// <remarks>Items that are not locked are returned unchanged.</remarks>
        /// <param name="InnovatorObj">Aras Innovator connection object</param>
        /// <param name="item">Item</param>
        /// <returns>Unlocked item</returns>
        public Item UnlockItem(Innovator InnovatorObj, Item item)
        {
            RequireItem(item, "ArasUtil.UnlockItem -> ThisItem", null);

            // Only status 1 is unlocked; other statuses return the item unchanged.
            if (item.getLockStatus() != 1)
            {
                return item;
            }

            return SimpleAction(item, "unlock");
        }

        /// <summary>
        /// Finds file belonging to given CadDocument item.
        /// </summary>
        /// <param name="InnovatorObj">Aras Innovator connection object</param>
        /// <param name="CadDocument">CAD document</param>
        /// <returns>File item</returns>
        public Item GetFileOfCadDoc(Innovator InnovatorObj, Item CadDocument)
        {
            Item CadFileObj = null;
            try
            {
                this.RequireItem(CadDocument, "ArasUtil.GetFileOfCadDoc -> CadDocument", null);

                if (CadDocument.getType() == null)
                {
                    throw new PwbException("ArasUtil.GetFileOfCadDoc -> CadDocument.getType() == null", "");
                }

                if (_PdmSessionInfoObject == null)
                {
                    throw new PwbException("ArasUtil.GetFileOfCadDoc -> _PdmSessionInfoObject == null", "");
                }

                if (_PdmSessionInfoObject.GetDesignTableMainClass() == null)
                {
                    throw new PwbException("ArasUtil.GetFileOfCadDoc -> _PdmSessionInfoObject.GetDocumentObjectType() == null", "");
                }
                
                // Types other than the CAD document class hold the file as a property item; the
                // CAD document class reaches it through a relationship instead.
                if (!CadDocument.getType().Equals(_PdmSessionInfoObject.GetDesignTableMainClass())) {

                    CadFileObj = CadDocument.getPropertyItem(_PdmSessionInfoObject.GetNativeFileAttribute());
                    if ((CadFileObj != null) && !CadFileObj.isError())
                    {
                        string FileId = CadFileObj.getID();
                        try {
                            CadFileObj = CadFileObj.apply("get");
                            this.RequireItem(CadFileObj);
                        }
                        catch (Exception e) {
                            _Log.WriteLine(e.Message, true);
                            _Log.WriteLine("File not found for Id: " + FileId, true);
                            _Log.WriteLine("Try to refresh CAD", true);

                            // The file id stored on the document may point to a file that no
                            // longer exists, so the document is read again and its current file
                            // reference is used and written back to the document.
                            CadFileObj = CadDocument.apply("get").getPropertyItem(_PdmSessionInfoObject.GetNativeFileAttribute());
                          
                            if ((CadFileObj != null) && !CadFileObj.isError())
                            {
                                CadFileObj = CadFileObj.apply("get");
                                this.RequireItem(CadFileObj);
                                _Log.WriteLine("Refresh File Item at CAD. New File Id: " + CadFileObj.getID(), true);
                                CadDocument.setPropertyItem(_PdmSessionInfoObject.GetNativeFileAttribute(), CadFileObj);
                            }

                        }
                    }
                }
                else
                {
                    Item Request = InnovatorObj.newItem(
                        _PdmSessionInfoObject.GetDesignTableFileRelType(), "get");
                    Request.setProperty("source_id", CadDocument.getID());
                    Request = Request.apply();
                    // Only a single relationship result is used; with several files or none, the
                    // method returns null.
                    if ((Request != null) && (!Request.isError()) && (!Request.isCollection()))
                    {
                        string FileId = Request.getRelatedItemID();
                        CadFileObj = InnovatorObj.getItemById("File", FileId);
                        this.RequireItem(CadFileObj);
                    }
                }


            }
            catch(Exception e) {
                if (_PdmSessionInfoObject == null) {
                    throw new PwbException("ArasUtil.GetFileOfCadDoc -> _PdmSessionInfoObject == null", "");
                }
                _PdmSessionInfoObject.Log("ArasUtil.GetFileOfCadDoc -> caught exception:'" + e.Message + "'",
                    1);

                // A session setting decides whether failures reach the caller or become a null
                // result.
                if (_PdmSessionInfoObject.IsGetFileOfCadDocException())
                {
                    throw;
                }
                return null;
            }

            return CadFileObj;
        }

        /// <summary>
        /// Finds derived file belonging to given CadDocument item.
        /// </summary>
        /// <param name="CadDocument">CAD document</param>
        /// <returns>File item</returns>
        public Item GetDerivedFileOfCadDoc(Item CadDocument)
        {
            Item CadFileObj = CadDocument.getPropertyItem(_PdmSessionInfoObject.GetViewableFileAttribute());
            if ((CadFileObj != null) && !CadFileObj.isError())
            {
                CadFileObj = CadFileObj.apply("get");
                this.RequireItem(CadFileObj);
            }

            return CadFileObj;
        }

        /// <summary>
        /// Finds external file belonging to given CadDocument item.
        /// </summary>
        /// <param name="CadDocument">CAD document</param>
        /// <returns>File item</returns>
        public Item GetExternalFileOfCadDoc(Item CadDocument)
        {
            // check for external CAD representations
            string ExternalFileAttrName = _PdmSessionInfoObject.GetSessionValues()["ExternalCadFormatAttr"];
            if (!string.IsNullOrEmpty(ExternalFileAttrName))
            {
                Item CadFileObj = CadDocument.getPropertyItem(ExternalFileAttrName);
                if ((CadFileObj != null) && !CadFileObj.isError())
                {
                    CadFileObj = CadFileObj.apply("get");
                    this.RequireItem(CadFileObj);
                    return CadFileObj;
                }
            }
            return null;
        }

        /// <summary>
        /// Gets the thumbnail link of the given item.
        /// </summary>
        /// <param name="CurrentItem">CAD document</param>
        /// <returns>thumbnail link</returns>
        public string GetThumbnailLink(Item CurrentItem)
        {
            return CurrentItem.getProperty("thumbnail");
        }

        /// <summary>
        /// Gets the vault file id of the thumbnail of the given item.
        /// </summary>
        /// <param name="ItemObj">CAD document</param>
        /// <returns>thumbnail file id or null</returns>
        public string GetThumbnailFileId(Item ItemObj)
        {
            string LinkKey = "vault:///?fileId=";
            string TmbLink = GetThumbnailLink(ItemObj);

            if (TmbLink == null)
            {
                return null;
            }

            if (!TmbLink.StartsWith(LinkKey))
            {
                TmbLink = null;
            }
            else
            {
                TmbLink = TmbLink.Substring(LinkKey.Length);
            }

            return TmbLink;
        }

        /// <summary>
        /// Performs simple Aras action on given Item.
        /// </summary>
        /// <param name="RequestItem">Action is performed on this Item</param>
        /// <param name="Action">Action to perform. Must match an ItemType action (e.g. add, get, update, create)</param>
        /// <returns>Result of performing /Action/.</returns>
        public Item SimpleAction(Item RequestItem, string Action)
        {
            var LogPrefix = "ArasUtil.SimpleAction (" + RequestItem.getType()
                + ")/(" + RequestItem.getID() + ")/(" + Action + ") -> ";
            RequireItem(RequestItem, LogPrefix + "RequestItem", null);

            Item ResultItem;
            try
            {
                ResultItem = RequestItem.apply(Action);
                // The result is checked, so an error item becomes an exception instead of being
                // returned.
                RequireItem(ResultItem, LogPrefix + "RequestItem", null);
            }
            catch (InnovatorServerException e)
            {
                // The server's message is extracted and thrown again so the caller sees the fault
                // text, not only the wrapped exception.
                ResultItem = GetResultErrorItemFromInnovSrvExc(RequestItem.getInnovator(), e);
                var msg = ResultItem.getErrorString();
                this._Log.WriteLine("ArasUtil.SimpleAction -> caught InnovatorServerException:'" + msg + "'", true);
                throw new InnovatorServerException(msg, e);
            }

            return ResultItem;
        }
        
            
        /// <summary>
        /// Performs simple Aras action on given Item.
        /// </summary>
        /// <param name="InnovatorObj">Aras Innovator connection object</param>
        /// <param name="PdmClass">PDM class or item type to use for querry</param>
        /// <param name="Id">Item ID to use in query</param>
        /// <param name="Action">Action to perform. Must match an ItemType action (e.g. add, get, update, create)</param>
        /// <returns>Result of performing /Action/.</returns>
        public Item SimpleAction(Innovator InnovatorObj, string PdmClass, string Id, string Action)
        {
            Item ThisItem = InnovatorObj.newItem(PdmClass);
            ThisItem.setID(Id);
            return SimpleAction(ThisItem, Action);
        }


        /// <summary>
        /// Removes the relation of RelationType with id RelationId from SourceItem
        /// </summary>
        /// <param name="InnovatorObj">Innovator object</param>
        /// <param name="SourceItem">Source item of the relation</param>
        /// <param name="RelationId">Relation to be removed</param>
        /// <param name="RelationType">Connection link type</param>
        /// <returns>Resulting item</returns>
        public Item DeleteRelation(Innovator InnovatorObj, ref Item SourceItem, string RelationId, 
            string RelationType, ArasUtil.VersionMode IsNewVersion, bool UpdateSourceItem, 
            out string AmlString, out string LogMsg)
        {
            // The enum value is passed as an integer: -1, 0 or 1.
            return CommonUtil.DeleteRelation(InnovatorObj, ref SourceItem, 
                RelationId, RelationType, 
                (int)IsNewVersion, UpdateSourceItem, 
                out AmlString, out LogMsg);
        }

        /// <summary>
        /// Tries to connect LeftItem with RightItem by a relation of type PdmClass
        /// </summary>
        /// <param name="InnovatorObj">Innovator object</param>
        /// <param name="LeftItem">Source item to be connected</param>
        /// <param name="RightItem">Target item to be connected</param>
        /// <param name="PdmClass">Connection link type</param>
        /// <param name="Attributes">Attribs of link (if any)</param>
        /// <param name="IsNewVersion">type of new version call</param>
        /// <param name="UpdateSourceItem">update source item</param>
        /// <returns>Resulting relationship item</returns>
        public Item CreateRelation(Innovator InnovatorObj, ref Item LeftItem, 
            Item RightItem, string PdmClass, IDictionary<string, string> Attributes, 
            ArasUtil.VersionMode IsNewVersion, bool UpdateSourceItem, out string LogMsg)
        {
            // Some relation kinds always go through an update of the source item, whatever the
            // caller asked for.
            if (!UpdateSourceItem)
            {
                // && binds tighter than ||, so the instance relation class matches for any source
                // type, not only documents.
                bool IsDocumentRelation = _PdmSessionInfoObject.IsCadType(LeftItem.getType()) && 
                    PdmClass == _PdmSessionInfoObject.GetDocStructMainClass()
                    || PdmClass == _PdmSessionInfoObject.GetPdmCadInstanceClass();
                bool IsFileRelation = _PdmSessionInfoObject.IsPartType(LeftItem.getType()) && 
                    PdmClass == _PdmSessionInfoObject.GetBomPartStructRelType() 
                    || PdmClass == _PdmSessionInfoObject.GetPdmBomInstanceClass();
                // Non-short-circuit | evaluates both flags; the result is the same as ||.
                if (IsDocumentRelation | IsFileRelation)
                {
                    UpdateSourceItem = true;
                }
            }

            string ItemId = "";
            if (RightItem != null) {
                ItemId = RightItem.getID();
            }

            LogMsg = "ArasUtil.CreateRelation -> '" + LeftItem.getID() 
                + "' <-> '" + PdmClass 
                + "' <-> '" + ItemId + "'";

            // Locking and unlocking once makes the server create a new generation of the source
            // before the relation is added.
            if (IsNewVersion == ArasUtil.VersionMode.NewVersion)
            {
                LockItem(InnovatorObj, LeftItem);
                UnlockItem(InnovatorObj, LeftItem);
            }

            Item Request = InnovatorObj.newItem(LeftItem.getType(), "update");
            Request.setID(LeftItem.getID());

            Item RequestRelItem = InnovatorObj.newItem(PdmClass, "add");
            RequestRelItem.setProperty("source_id", LeftItem.getID());
            if (ItemId != "") {
                RequestRelItem.setProperty("related_id", ItemId);
            }

            //add attribs, if any
            if (Attributes != null)
            {
                foreach (var KeyValue in Attributes)
                {
                    RequestRelItem.setProperty(KeyValue.Key, KeyValue.Value);
                }
            }

            // KeepVersion stops the source update from creating a new generation; Unspecified
            // behaves like NewVersion here.
            if (IsNewVersion == ArasUtil.VersionMode.KeepVersion)
            {
                Request.setAttribute("version", "0");
            }
            Request.addRelationship(RequestRelItem);

            Item ResultItem;
            try
            {
                if (UpdateSourceItem)
                {
                    Log("ArasUtil.CreateRelation (" + PdmClass + ") -> Request:");
                    Log(Request.node.OuterXml + "");
                    Log("");
                    ResultItem = Request.apply();
                    this.RequireItem(ResultItem);

                    // The ref parameter is replaced by the updated source so the caller holds the
                    // current generation, which may have a new id.
                    LeftItem = ResultItem;
                }
                else
                {
                    Log("ArasUtil.CreateRelation (" + PdmClass + ") -> RequestRelItem:");
                    Log(RequestRelItem.node.OuterXml + "");
                    Log("");
                    ResultItem = RequestRelItem.apply();
                    this.RequireItem(ResultItem);

                    // On the direct path the source is read again so the caller still gets a fresh
                    // copy.
                    LeftItem = LeftItem.apply("get");
                    this.RequireItem(LeftItem);
                }
            }
            catch (InnovatorServerException e)
            {
                ResultItem = GetResultErrorItemFromInnovSrvExc(InnovatorObj, e);
                var msg = ResultItem.getErrorString();
                Log("ArasUtil.CreateRelation -> caught InnovatorServerException: " +
                    "'" + msg + "'");
                Log(ResultItem + "");
                Log("");
                throw new InnovatorServerException(msg, e);
            }
            catch (Exception e)
            {
                Log("ArasUtil.CreateRelation -> caught exception: " +
                "'" + e.Message + "'");
                Log(e.StackTrace);
                throw;
            }
            
            Item RelationshipItem;
            if (UpdateSourceItem)
            {
                // The relationship is read back by its request, whose id IOM assigns when the item
                // is created.
                RelationshipItem = RequestRelItem.apply("get");
                this.RequireItem(RelationshipItem);
            }
            else
            {
                RelationshipItem = ResultItem.apply("get");
                this.RequireItem(RelationshipItem);
            }

            return RelationshipItem;
        }

        /// <summary>
        /// Retrieve a relationship of RelationType between Left and Right Item.
        /// </summary>
        /// <param name="InnovatorObj">Innovator object</param>
        /// <param name="LeftId">Left item ID</param>
        /// <param name="RightId">Right item ID or null</param>
        /// <param name="PdmClass">Type of relationship</param>
        /// <param name="InstanceNameAttrName">attribute name of relation ID</param>
        /// <param name="InstanceNameAttrValue">relation ID</param>
        /// <returns>retrieved relationship or null if no relationship found</returns>
        public Item GetRelations(Innovator InnovatorObj, string LeftId, string RightId, 
            string PdmClass, string InstanceNameAttrName,  string InstanceNameAttrValue)
        {
            IDictionary<string, string> Attributes = new Dictionary<string, string>()
            {
                { InstanceNameAttrName, InstanceNameAttrValue }
            };
            return this.GetRelations(InnovatorObj, LeftId, RightId, PdmClass, Attributes);
        }

        /// <summary>
        /// Retrieve a relationship of RelationType between Left and Right Item.
        /// </summary>
        /// <param name="InnovatorObj">Innovator object</param>
        /// <param name="LeftId">Left item ID</param>
        /// <param name="RightId">Right item ID or null</param>
        /// <param name="PdmClass">Type of relationship</param>
        /// <param name="Attributes">dictionary of attributes to further refine query</param>
        /// <returns>retrieved relationship or null if no relationship found</returns>
        public Item GetRelations(Innovator InnovatorObj, string LeftId, string RightId, 
            string PdmClass, IDictionary<string, string> Attributes)
        {
            Item Request = InnovatorObj.newItem(PdmClass, "get");
            Request.setProperty("source_id", LeftId);
            if (RightId != null) {
                Request.setProperty("related_id", RightId);
            }
            foreach (var KeyValue in Attributes)
            {
                Request.setProperty(KeyValue.Key, KeyValue.Value);
            }

            Item ResultItem = Request.apply();
            if (ResultItem.isError())
            { 
                // Error code "0" means no match and gives null; any other error reaches
                // RequireItem and is raised.
                if (ResultItem.getErrorCode() == "0") {
                    return null; // just no relationship found
                }
            }            
            this.RequireItem(ResultItem);
            return ResultItem;
        }

        public Item GetRelations(Innovator innovator, Item left, Item right, string pdmClass)
        {
            Item request = innovator.newItem(pdmClass, "get");
            request.setProperty("source_id", left.getID());
            if (right != null)
            {
                request.setProperty("related_id", right.getID());
            }            
            Item resultItem = request.apply();
            if (resultItem.isError())
            {
                if (resultItem.getErrorCode() == "0")
                {
                    return null; // just no relationship found
                }
            }
            // Unlike the overload above, other errors are returned as error items, not thrown.
            return resultItem;
        }

        public int GetRelationshipCount(
            Item parent,
            string relationshipType,
            Innovator innovator)
        {
            int count = 0;
            Item relationshipsCollection = parent.fetchRelationships(relationshipType);
            if ((relationshipsCollection == null) || relationshipsCollection.isError())
            {
                return count;
            }
            // The XPath takes relationship items from the whole result document; missing or failed
            // results count as zero.
            Item relationships = relationshipsCollection.getItemsByXPath("//Item/Relationships/Item");
            if ((relationships == null) || relationships.isError())
            {
                return count;
            }
            count = relationships.getItemCount();
            return count;
        }

        /// <summary>
        /// Set the variable [name] to [value] in the server config variable table.
        /// </summary>
        /// <param name="name">[Name] of the variable to set</param>
        /// <param name="value">[Value] to set to.</param>
        /// <param name="innovator">Innovator object</param>
        /// <returns>Changed variable info item</returns>
        public Item SetVariable(string name, string value, Innovator innovator)
        {
            Item requestItem = this.GetVariableItemByName(name, innovator);
            requestItem.setProperty("value", value);

            Item resultItem = requestItem.apply("edit");
            this.RequireItem(resultItem, "ArasUtil.setVariable -> ResultItem", null);

            return resultItem;
        }

        /// <summary>
        /// Get a variable item by it's name property.
        /// </summary>
        /// <param name="name">[Name] of the variable to get</param>
        /// <param name="innovator">Innovator object</param>
        /// <returns>Variable item</returns>
        public Item GetVariableItemByName(string name, Innovator innovator) {
            Item requestItem = innovator.newItem("Variable", "get");
            requestItem.setProperty("name", name);

            Item resultItem = requestItem.apply();
            this.RequireItem(resultItem, "ArasUtil.getVariableItemByName -> ResultItem", null);

            return resultItem;
        }

        /// <summary>
        /// Get the value of a variable. 
        /// </summary>
        /// <param name="name">[Name] of the variable to get</param>
        /// <param name="innovator">Innovator object</param>
        /// <returns>Value of variable or its default value if no value.</returns>
        /// <exception cref="PwbException"></exception>
        public string GetValueByName(string name, Innovator innovator) {
            Item requestItem = innovator.newItem("Variable", "get");
            requestItem.setProperty("name", name);

            Item resultItem = requestItem.apply();
            if (resultItem == null)
            {
                throw new PwbException("Errors retrieving value for Variable: [" 
                    + name + "].", "");
            }
            if (resultItem.isError())
            {
                string errMsg = resultItem.getErrorString();
                throw new PwbException("Errors retrieving value for Variable: [" 
                    + name + "]. " + errMsg, "");
            }

            string value = resultItem.getProperty("value");
            // An empty value falls back to the default; a missing property gives null from
            // getProperty and is returned as is.
            if (value == string.Empty)
            {
                value = resultItem.getProperty("default_value");
            }

            return value;
        }

        /// <summary>
        /// Retrieve the display name of the given item.
        /// </summary>
        /// <param name="ItemObj">Item to examine</param>
        /// <returns>Display name string</returns>
        public string GetDisplayName(Item ItemObj, string CadFileType, string PartNumberAttribute, string CadDocNumberAttribute) {
            string ObjType = ItemObj.getType();
            string PdmObjectName;
            if ("Part" == ObjType)
            {
                PdmObjectName = ItemObj.getProperty(PartNumberAttribute);
            }
            else if (CadFileType == ObjType)
            {
                PdmObjectName = ItemObj.getProperty(CadDocNumberAttribute);
            }
            else if ("File" == ObjType)
            {
                PdmObjectName = ItemObj.getProperty("filename");
            }
            else
            {
                // Other types show as type plus keyed name, e.g. "Document[D-100]".
                PdmObjectName = ItemObj.getType() + "[" + ItemObj.getProperty("keyed_name") + "]";
            }
            return PdmObjectName;
        }


        /// <summary>
        /// Get error message from item, returned from Aras, if error exists.
        /// </summary>
        /// <param name="ErrorItemObj">Aras Innovator error item</param>
        /// <returns>Error message extracted from item</returns>
        public string GetErrorMessage(Item ErrorItemObj)
        {
            string Xfaultcode = ErrorItemObj.getErrorCode();
            string Xfaultstring = ErrorItemObj.getErrorString();
            string Xdetail = ErrorItemObj.getErrorDetail();

            return Xfaultstring + " ( code:\"" + Xfaultcode + "\", detail:\"" + Xdetail + "\" )";
        }


        /// <summary>
        /// Gets all generations of given item with the same part number.
        /// </summary>
        public Item GetAllGenerationsOfItem(
            Innovator InnovatorObj,
            Item item,
            string PartNumberAttribute,
            out string AmlString)
        {
            string PartNumber = item.getProperty(PartNumberAttribute);

            StringBuilder builder = new StringBuilder("<AML><Item type='");
            builder.Append(item.getType());
            builder.Append("' action='get'>");
            builder.Append("<").Append(PartNumberAttribute).Append(">")
                .Append(SecurityElement.Escape(PartNumber))
                .Append("</").Append(PartNumberAttribute).Append(">");
            // The like "%" condition on generation asks for all generations instead of only the
            // current one.
            builder.Append("<generation condition='like'>%</generation>");
            builder.Append("</Item></AML>");

            AmlString = builder.ToString();
            Item ResultItem = InnovatorObj.applyAML(AmlString);
            return ResultItem;
        }

        /// <summary>
        /// Generates one big query to retrieve all object of Type mentioned in the set at once.
        /// </summary>
        /// <param name="InnovatorObj">Aras Innovator connection object</param>
        /// <param name="Type">Item type to retrieve</param>
        /// <param name="ItemIDs">Item ids to retrieve</param>
        /// <returns>query results</returns>
        public Item GetItemsSetBasedById(Innovator InnovatorObj,
            string Type,
            ICollection<string> ItemIDs)
        {
            return this.GetItemsSetBasedById(InnovatorObj, Type, ItemIDs, string.Empty);
        }


        /// <summary>
        /// Generates one big query to retrieve all object of Type mentioned in the set at once.
        /// </summary>
        /// <param name="InnovatorObj">Aras Innovator connection object</param>
        /// <param name="Type">Item type to retrieve</param>
        /// <param name="ItemIDs">Item ids to retrieve</param>
        /// <param name="PdmAttrsToRetrieve">What attributes of item to retrieve</param>
        /// <returns>Item values from Aras Innovator</returns>
        public Item GetItemsSetBasedById(Innovator InnovatorObj,
            string Type,
            ICollection<string> ItemIDs,
            string PdmAttrsToRetrieve)
        {
            // An empty id set gives an error item instead of a query with an empty idlist.
            Item ResultItem = InnovatorObj.newError("ArasUtil.GetItemsSetBasedById -> Objects to be loaded do not exist.");
            if (ItemIDs.Count > 0)
            {
                string AmlFormatString = "<AML><Item type='{0}' action='get' idlist=\"{1}\" {2}></Item></AML>";
                string IdString = JoinWithSeparator(",", ItemIDs.ToArray());
                // An empty select list means all properties are retrieved.
                string AttributesFetchClause = this.IsNullOrEmpty(PdmAttrsToRetrieve) ? string.Empty : "select='" + PdmAttrsToRetrieve + "'";

                ResultItem = InnovatorObj.applyAML(string.Format(AmlFormatString, Type, IdString, AttributesFetchClause));               
            }
            return ResultItem;
        }

        public IDictionary<string, IDictionary<string, Item>> GetItemsDictSetBased(Innovator InnovatorObj,
            HashSet<string> IdsSet,
            string ItemType,
            string QueryProperty)
        {
            string QueryProperty_local = QueryProperty;
            IDictionary<string, IDictionary<string, Item>> ItemsDict = new Dictionary<string, IDictionary<string, Item>>(IdsSet.Count);
            ItemCallback ProcessFunction = delegate(Item ItemObj)
            {
                // Property names are read in lower case because SQL result columns come back that
                // way; IDs are grouped by this key.
                string QueryKey = ItemObj.getProperty(QueryProperty_local.ToLower());
                if (ItemsDict.ContainsKey(QueryKey))
                {
                    ItemsDict[QueryKey].Add(ItemObj.getID(), ItemObj);
                }
                else
                {
                    ItemsDict.Add(QueryKey, new Dictionary<string, Item> { { ItemObj.getID(), ItemObj } });
                }
            };

            GetItemsSetBased(InnovatorObj, IdsSet, ItemType, QueryProperty_local, ProcessFunction, null);
            return ItemsDict;
        }

        public IDictionary<string, Item> GetItemsSetBased(Innovator InnovatorObj,
            HashSet<string> IdsSet,
            string ItemType,
            string QueryProperty)
        {
            return this.GetItemsSetBased(InnovatorObj, IdsSet, ItemType, QueryProperty, null);
        }

        public IDictionary<string, Item> GetItemsSetBased(Innovator InnovatorObj,
            HashSet<string> IdsSet,
            string ItemType,
            string QueryProperty,
            string[] Select)
        {
            string QueryProperty_local = QueryProperty;
            IDictionary<string, Item> ItemsDict = new Dictionary<string, Item>(IdsSet.Count);
            ItemCallback ProcessFunction = delegate(Item ItemObj)
            {
                string QueryKey = ItemObj.getProperty(QueryProperty_local.ToLower());
                // Only the first item per key is kept; later rows with the same key are dropped.
                if (!ItemsDict.ContainsKey(QueryKey))
                {
                    ItemsDict.Add(QueryKey, ItemObj);
                }
            };

            GetItemsSetBased(InnovatorObj, IdsSet, ItemType, QueryProperty_local, ProcessFunction, Select);
            return ItemsDict;
        }

        /// <summary>
        /// Returns the database table name of the given item type or an empty string.
        /// </summary>
        public string GetTableNameFromItemType(string ItemType)
        {
            if (!ItemIdToDbTableName.ContainsKey(ItemType))
            {
                return "";
            }
            return ItemIdToDbTableName[ItemType];
        }

        /// <summary>
        /// Converts a server exception into an error item.
        /// </summary>
        private Item GetResultErrorItemFromInnovSrvExc(Innovator InnovatorObj, PropertiesAreNotUniqueException e)
        {
            this.Log("ArasUtil.GetResultErrorItemFromInnovSrvExc -> PropertiesAreNotUniqueException message: '" + e.Message + "'");
            Item ErrorItem = InnovatorObj.newError(e.Message);
            XmlDocument ErrorDom = ErrorItem.dom;
            e.ToSoapFault(ErrorDom);
            ErrorItem.dom = ErrorDom;
            return ErrorItem;
        }

        /// <summary>
        /// Converts a server exception into an error item.
        /// </summary>
        private Item GetResultErrorItemFromInnovSrvExc(Innovator InnovatorObj, InnovatorServerException e)
        {
            this.Log("ArasUtil.GetResultErrorItemFromInnovSrvExc -> InnovatorServerException message: '" + e.Message + "'");
            this.Log(e.StackTrace);
            Item ErrorItem = InnovatorObj.newError(e.Message);
            XmlDocument ErrorDom = ErrorItem.dom;
            e.ToSoapFault(ErrorDom);
            ErrorItem.dom = ErrorDom;
            return ErrorItem;
        }

        private void GetItemsSetBased(Innovator InnovatorObj,
            HashSet<string> IdsSet,
            string ItemType,
            string QueryProperty,
            ItemCallback ProcessFunction,
            string[] Select)
        {

            // Only types in the table map are allowed, since the table name is built into raw SQL.
            if (!ItemIdToDbTableName.ContainsKey(ItemType))
            {
                throw new PwbException("ArasUtil.GetItemsDictSetBased -> No matching table name found for type: "
                    + ItemType, "");
            }

            if (IdsSet.Count > 0)
            {
                string ProperyToFetchClause = "*";

                if ((Select != null) && (Select.Length > 0))
                {
                    ProperyToFetchClause = JoinWithSeparator(",", Select);
                }

                string DbTableName = ItemIdToDbTableName[ItemType];

                // Single quotes are doubled so each id stays one SQL string literal, e.g. o'k
                // becomes 'o''k'; null ids become ''.
                string ValuesToQueryClause = "'" 
                    + JoinWithSeparator("','", IdsSet.Select(Id => (Id ?? string.Empty).Replace("'", "''")).ToArray()) + "'";
                string QueryString = "SELECT " + ProperyToFetchClause + " FROM [" + DbTableName + "]" 
                    + " WHERE [" + DbTableName + "]." + QueryProperty + " IN (" + ValuesToQueryClause + ")";

                this.Log("ArasUtil.GetItemsSetBasedGeneric -> QueryString:'" + QueryString + "'");
                Item ResultItems = InnovatorObj.applySQL(QueryString);

                this.RequireItem(ResultItems, "Object of type '" + ItemType + "' does not exist.", null);

                IList<string> IdentityAttrNameList = new List<string>() { "created_by_id", "locked_by_id", "modified_by_id" };
                string OwnerAttrName = "owned_by_id";
                string OwningGroupTypeName = "TS_ConfigurationExpression";
                string OwningGroupAttrName = _PdmSessionInfoObject.GetConfigurationExpressionAttribute();
                bool OwningGroupAttrNameWasChecked = false;

                int ResultItemsCount = ResultItems.getItemCount();
                for (int Index = 0; Index < ResultItemsCount; Index++)
                {
                    Item ResultItem = ResultItems.getItemByIndex(Index);
                    this.RequireItem(ResultItem);
                    // add some annotation to the items
                    ResultItem.setType(ItemType);

                    // for complex attributes we have to add a keyed_name to meet server request
                    if (!OwningGroupAttrNameWasChecked)
                    {
                        string OwningGroupResolvedId = ResultItem.getProperty(OwningGroupAttrName);
                        // Reference properties need keyed_name and type attributes before the
                        // server accepts them; each lookup goes through the session.
                        if (!IsNullOrEmpty(OwningGroupResolvedId))
                        {
                            Item OwningGroupItemObj = _PdmSessionInfoObject.GetCachedItemById(OwningGroupTypeName, OwningGroupResolvedId);
                            this.RequireItem(OwningGroupItemObj);
                            string KeyedName = OwningGroupItemObj.getProperty("keyed_name");
                            ResultItem.setPropertyAttribute(OwningGroupAttrName, "keyed_name", KeyedName);
                            ResultItem.setPropertyAttribute(OwningGroupAttrName, "type", OwningGroupTypeName);
                        }
                    }
                    // for complex attributes we have to add a keyed_name to meet server request
                    string OwnerId = ResultItem.getProperty(OwnerAttrName);
                    if (!IsNullOrEmpty(OwnerId))
                    {
                        Item IdentityItemObj = _PdmSessionInfoObject.GetCachedItemById("Identity", OwnerId);
                        this.RequireItem(IdentityItemObj);
                        string KeyedName = IdentityItemObj.getProperty("keyed_name");
                        ResultItem.setPropertyAttribute(OwnerAttrName, "keyed_name", KeyedName);
                        ResultItem.setPropertyAttribute(OwnerAttrName, "type", "Identity");
                    }
                    // for complex attributes we have to add a keyed_name to meet server request
                    foreach (var AttrName in IdentityAttrNameList)
                    {
                        string AttrValue = ResultItem.getProperty(AttrName);
                        if (!IsNullOrEmpty(AttrValue))
                        {
                            Item UserItemObj = _PdmSessionInfoObject.GetCachedItemById("User", AttrValue);
                            this.RequireItem(UserItemObj);
                            string KeyedName = UserItemObj.getProperty("keyed_name");
                            ResultItem.setPropertyAttribute(AttrName, "keyed_name", KeyedName);
                            ResultItem.setPropertyAttribute(AttrName, "type", "User");
                        }
                    }
                    ProcessFunction(ResultItem);
                }
            }
        }

        public Item GetItemsSetBasedByConfigId(Innovator InnovatorObj,
            string Type,
            ICollection<string> ItemIDs)
        {
            Item ResultItem = InnovatorObj.newError("ArasUtil.GetItemsSetBasedByConfigId -> Objects to be loaded do not exist.");
            if (ItemIDs.Count > 0)
            {
                string AmlFormatString = "<AML><Item type='{0}' action='get' where=\"[{0}].config_id in ('{1}')\">" + 
                "</Item></AML>";
                // Quotes in config ids are doubled the same way as in the SQL query, because the
                // where clause is SQL text.
                string IdString = JoinWithSeparator("','", ItemIDs.Select(Id => (Id ?? string.Empty).Replace("'", "''")).ToArray());
                ResultItem = InnovatorObj.applyAML(string.Format(AmlFormatString, Type, IdString));
            }

            return ResultItem;
        }

        /// <summary>
        /// Query newest generations of the selected objects.
        /// </summary>
        public void GetLatestGenerationsOfObjSet(Innovator InnovatorObj,
            ICollection<string> ItemIDs, string ItemType)
        {
            // Without a session there is no cache to fill, so nothing is queried.
            if ((0 == ItemIDs.Count) || (_PdmSessionInfoObject == null))
            {
                return;
            }
            Item QueryItems = GetItemsSetBasedById(InnovatorObj, ItemType, ItemIDs, "id, config_id");
            this.RequireItem(QueryItems);

            IList<string> ConfIdList = new List<string>();
            for (int Index = 0; Index < QueryItems.getItemCount(); Index++)
            {
                Item QueryItem = QueryItems.getItemByIndex(Index);
                ConfIdList.Add(QueryItem.getProperty("config_id"));
            }

            // Querying by config_id returns the generations of each item; for every config_id the
            // last row written wins the cache entry.
            Item ConfIdResultItems = GetItemsSetBasedByConfigId(InnovatorObj, ItemType, ConfIdList);
            this.RequireItem(ConfIdResultItems);
            if (_PdmSessionInfoObject.itemsById == null)
            {
                _PdmSessionInfoObject.itemsById = new Dictionary<string, Item>();
            }

            for (int Index = 0; Index < ConfIdResultItems.getItemCount(); Index++)
            {
                Item NextItem = ConfIdResultItems.getItemByIndex(Index);
                string ConfigId = NextItem.getProperty("config_id");
                if (_PdmSessionInfoObject.itemsById.ContainsKey(ConfigId))
                {
                    _PdmSessionInfoObject.itemsById[ConfigId] = NextItem;
                }
                else
                {
                    _PdmSessionInfoObject.itemsById.Add(ConfigId, NextItem);
                }
            }
        }

        public Item GetMultipleItemTypesSetBasedById(Innovator InnovatorObj,
            IDictionary<string, IList<string>> ItemIdsTable)
        {
            Item ResultItem = InnovatorObj.
                newError("ArasUtil.GetMultipleItemTypesSetBasedById -> Objects to be loaded do not exist.");
            if (ItemIdsTable.Count > 0)
            {
                string AmlFormatString = "<AML>{0}</AML>";
                StringBuilder IdListString = new StringBuilder();
                foreach (var key in ItemIdsTable.Keys)
                {
                    // Item types and ids are inserted into the AML unescaped, one get per type.
                    IdListString.Append("<Item type=\"" + key + "\" action=\"get\""
                        + " idlist=\"" + JoinWithSeparator(",", ItemIdsTable[key].ToArray()) + "\">"
                        + "</Item>");
                }

                ResultItem = InnovatorObj.applyAML(string.Format(AmlFormatString, IdListString));
            }

            return ResultItem;
        }

        /// <summary>
        /// Handles auto name sequence. Throws exception at error.
        /// </summary>
        /// <param name="InnovatorObj">innovator server connection</param>
        /// <param name="SequenceName">name of the sequence</param>
        /// <returns>next sequence number</returns>
        public string GetNextAutonameSequence(Innovator InnovatorObj, string SequenceName)
        {
            string PartNumberSequenceString = InnovatorObj.getNextSequence(SequenceName);
            // A missing sequence comes back without a usable value, which is reported as an error.
            if (IsNullOrEmpty(PartNumberSequenceString))
            {
                throw new PwbException("Autoname functionality: sequence item with name '"
                    + SequenceName + "' does not exist", "");
            }

            return PartNumberSequenceString;
        }

        /// <summary>
        /// Formats and adds an information message the the PDM server function caller (=user)
        /// </summary>
        /// <param name="Message">message to be displayed at the client</param>
        /// <param name="Type">Message type [information, warning, error]</param>
        /// <param name="XmlElemObj">element that will receive a child element to be filled with info</param>
        public void AddMessageToUser(string Message, MessageType Type, 
            ref XmlElement XmlElemObj)
        {
            if (Message == null)
            {
                Message = "";
            }

            string SingularTag = "pdmMessage";
            string PluralTag = "pdmMessages";
            var MessageElem = this.AddResponseInformation(Message, SingularTag, PluralTag, ref XmlElemObj);
            // Unknown message types leave the element without a type attribute.
            switch (Type)
            {
                case MessageType.Information:
                    MessageElem.SetAttribute("type", "INFORMATION");
                    break;
                case MessageType.Warning:
                    MessageElem.SetAttribute("type", "WARNING");
                    break;
                case MessageType.Error:
                    MessageElem.SetAttribute("type", "ERROR");
                    break;
            }
        }

        /// <summary>
        /// Adds response information to the server method output dialog.
        /// </summary>
        /// <param name="ResponseInfoStr">Text value to be added</param>
        /// <param name="SingularTag">Append into pluraltag>list with singularTag name</param>
        /// <param name="PluralTag">Dialog tag to store all responses with plural tag name</param>
        /// <param name="XmlElemObj">Dialog element to add dialoginfo to</param>
        public XmlElement AddResponseInformation(string ResponseInfoStr, 
            string SingularTag,
            string PluralTag,
            ref XmlElement XmlElemObj)
        {
            var OwnerDoc = XmlElemObj.OwnerDocument;
            var ThisEarlierNode = XmlUtilsObj.FindFirstChild(XmlElemObj, PluralTag);
            
            if(null == ThisEarlierNode)
            {
                ThisEarlierNode = OwnerDoc.CreateElement(PluralTag);
                // containsLists names the child tag, so readers of the reply know the container
                // holds a list.
                ThisEarlierNode.SetAttribute("containsLists", SingularTag);
                XmlElemObj.AppendChild(ThisEarlierNode);
            }
            
            XmlElement ResponseInfoElem = ThisEarlierNode;

            if(false == string.IsNullOrEmpty(SingularTag))
            {
                // append the location singular tag list element
                XmlElement thisDialogElem = OwnerDoc.CreateElement(SingularTag);
                ThisEarlierNode.AppendChild(thisDialogElem);
                ResponseInfoElem = thisDialogElem;
            }

            // now add the input
            XmlText textElem = OwnerDoc.CreateTextNode(ResponseInfoStr);
            ResponseInfoElem.AppendChild(textElem);

            return ResponseInfoElem;
        }

        /// <summary>
        /// Adds response information to the server method output dialog.
        /// </summary>
        /// <param name="ResponseInfoStr">Xml value to be added</param>
        /// <param name="SingularTag">Append into pluraltag>list with singularTag name</param>
        /// <param name="PluralTag">Dialog tag to store all responses with plural tag name</param>
        /// <param name="XmlElemObj">Dialog element to add dialoginfo to</param>
        public XmlElement AddResponseInformationWithXmlChildTree(string ResponseInfoStr, 
            string SingularTag,
            string PluralTag,
            ref XmlElement XmlElemObj)
        {
            var OwnerDoc = XmlElemObj.OwnerDocument;
            var ThisEarlierNode = XmlUtilsObj.FindFirstChild(XmlElemObj, PluralTag);
            
            if(null == ThisEarlierNode)
            {
                ThisEarlierNode = OwnerDoc.CreateElement(PluralTag);
                XmlElemObj.AppendChild(ThisEarlierNode);
            }
            
            XmlElement ResponseInfoElem = ThisEarlierNode;

            if(false == string.IsNullOrEmpty(SingularTag))
            {
                // append the location singular tag list element
                XmlElement thisDialogElem = OwnerDoc.CreateElement(SingularTag);
                ThisEarlierNode.AppendChild(thisDialogElem);
                ResponseInfoElem = thisDialogElem;
            }

            if(false == string.IsNullOrEmpty(ResponseInfoStr))
            {
                // now add the input
                XmlDocument ElemDoc = new XmlDocument();
                // The text must be well-formed XML with one root element; LoadXml throws
                // otherwise.
                ElemDoc.LoadXml(ResponseInfoStr);

                // The node is imported because nodes from another document cannot be appended
                // directly.
                XmlNode ThisNode = XmlElemObj.OwnerDocument.ImportNode(ElemDoc.DocumentElement, true);
                ResponseInfoElem.AppendChild(ThisNode);
            }

            return ResponseInfoElem;
        }

        /// <summary>
        /// Resulting information about which specific information belongs to each CAD file 
        /// of the CAD formats pool is retrieved
        /// </summary>
        /// <param name="InnovatorObj">Aras Innovator connection object</param>
        /// <param name="InternalItemId">source item ID</param>
        /// <param name="FileNames">file name values</param>
        /// <param name="FileItemIds">file item ids for each file</param>
        /// <param name="FileTimestamps">file timestamps</param>
        /// <param name="FileChecksums">checksum values of files</param>
        /// <param name="PwbSpecificCadFileInfos">Information about pool file items to each file</param>
        /// <returns>string representation of specific file information</returns>
        public string GetSpecificCadFilesInformation(Innovator InnovatorObj,
            string InternalItemId, List<string> FileNames, List<string> FileItemIds,
            List<string> FileTimestamps, List<string> FileChecksums,
            out string PwbSpecificCadFileInfos)
        {
            Item SrcItemWithFiles = InnovatorObj.newItem(
                _PdmSessionInfoObject.GetCadFilesRelation(), "get");

            string RelationshipFileAttrName = _PdmSessionInfoObject.GetCadFilesRelatedItemAttr();
            SrcItemWithFiles.setAttribute("select", "modified_on," + RelationshipFileAttrName
                + "(id,modified_on,checksum,filename)");
            string SourceIdAttrName = "source_id";
            SrcItemWithFiles.setProperty(SourceIdAttrName, InternalItemId);

            Item SrcItemWithFilesResult = SrcItemWithFiles.apply();
            // No file relations means empty results and empty output strings.
            if (SrcItemWithFilesResult.isEmpty())
            {
                PwbSpecificCadFileInfos = "";
                return "";
            }
            if (SrcItemWithFilesResult.isError())
            {
                _Log.WriteLine("PdmObject.GetSpecificCadFilesInfoString -> '" + SrcItemWithFilesResult.getErrorCode()
                   + "' / '" + SrcItemWithFilesResult.getErrorString() + "'", true);
                // Error code "0" means no files; other errors fall through, and the XPath lookup
                // below then fails on the error item.
                if (SrcItemWithFilesResult.getErrorCode() == "0")
                {
                    PwbSpecificCadFileInfos = "";
                    return "";
                }
            }

            GetFileItemInfos(RelationshipFileAttrName, SrcItemWithFilesResult, 
                FileNames, FileItemIds, FileTimestamps, FileChecksums);
            
            Dictionary<string, string> locatedCadFilesList = new Dictionary<string, string>();
            Dictionary<string, IDictionary<string, string>> filesInformationDictionary = new Dictionary<string, IDictionary<string, string>>();
            // Duplicate file names are logged and the first entry kept, since the names are
            // dictionary keys.
            for (int index = 0; index < FileNames.Count; index++)
            {
                if (!locatedCadFilesList.ContainsKey(FileNames[index]))
                {
                    locatedCadFilesList.Add(FileNames[index], FileItemIds[index]);
                }
                else
                {
                    string duplicateItem = "duplicate file name / file item ID entry: '" 
                        + FileNames[index] + "' / '" + FileItemIds[index];
                    _Log.WriteLine("PdmObject.GetSpecificCadFilesInfoString -> " + duplicateItem
                        + "', continuing!", true);
                }
            }

            for (int index = 0; index < FileNames.Count; index++)
            {
                if (!filesInformationDictionary.ContainsKey(FileNames[index]))
                {
                    var FileAttrsDict = new Dictionary<string, string>();
                    FileAttrsDict.Add("id", FileItemIds[index]);
                    FileAttrsDict.Add("ts", FileTimestamps[index]);
                    FileAttrsDict.Add("cs", FileChecksums[index]);
                    filesInformationDictionary.Add(FileNames[index], FileAttrsDict);
                }
                else
                {
                    string duplicateItem = "duplicate file name / file item ID entry: '" + FileNames[index] 
                        + "' / '" + FileItemIds[index];
                    _Log.WriteLine("PdmObject.GetSpecificCadFilesInfoString -> " + duplicateItem
                        + "', continuing!", true);
                }
            }

            // Nested separators: entries by "|||", fields by "||", pairs by "|", key and value by
            // "=".
            PwbSpecificCadFileInfos = SerializeDictionary(filesInformationDictionary, "|||", "||", "|", "=");
            
            string LocatedCadFiles = SerializeDictionary(locatedCadFilesList, "||", "|", "", "");
            return LocatedCadFiles;
        }

        /// <summary>
        /// Retrieves CAD file specifiy information and stores in lists
        /// </summary>
        /// <param name="FileRelationAttr">attribute that is being hold information about connection with file items</param>
        /// <param name="ExpandResultItem">item that holds all information on files</param>
        /// <param name="FileNames">file name values</param>
        /// <param name="FileItemIds">file item ids</param>
        /// <param name="FileTimestamps">file timestamp values</param>
        /// <param name="FileChecksums">file checksum values</param>
        private void GetFileItemInfos(string FileRelationAttr, Item ExpandResultItem,
            List<string> FileNames, List<string> FileItemIds,
            List<string> FileTimestamps, List<string> FileChecksums)
        {
            if (ExpandResultItem != null)
            {
                if (ExpandResultItem.node != null)
                {
                    Log("ArasUtil.GetFileItemInfos -> ExpandResultItem node:\n" + ExpandResultItem.node.OuterXml + "\n");
                }
                if (ExpandResultItem.nodeList != null)
                {
                    for (int index = 0; index < ExpandResultItem.nodeList.Count; index++)
                    {
                        XmlNode thisNode = ExpandResultItem.nodeList[index];
                        Log("ArasUtil.GetFileItemInfos -> ExpandResultItem node (" + (index + 1).ToString() + "/" +
                                ExpandResultItem.nodeList.Count.ToString() + "):\n" + thisNode.OuterXml + "\n");
                    }
                }
            }

            // query result is supposed to be object or collection
            Item ExpandResultItems = ExpandResultItem.getItemsByXPath("//Item/" + FileRelationAttr + "/Item");
            this.RequireItem(ExpandResultItems);

            if (ExpandResultItems.isCollection())
            {
                for (int index = 0; index < ExpandResultItems.getItemCount(); index++)
                {
                    Item thisExpandResultItem = ExpandResultItems.getItemByIndex(index);
                    this.RequireItem(thisExpandResultItem);

                    string FileName;
                    string FileItemId;
                    string FileTimestamp;
                    string FileChecksum;
                    GetFileItemInfosFromResult(thisExpandResultItem, 
                        out FileName, out FileItemId, out FileTimestamp, out FileChecksum);
                    FileNames.Add(FileName);
                    FileItemIds.Add(FileItemId);
                    FileTimestamps.Add(FileTimestamp);
                    FileChecksums.Add(FileChecksum);
                }
            }
            else
            {
                string FileName;
                string FileItemId;
                string FileTimestamp;
                string FileChecksum;
                GetFileItemInfosFromResult(ExpandResultItems, 
                    out FileName, out FileItemId, out FileTimestamp, out FileChecksum);
                FileNames.Add(FileName);
                FileItemIds.Add(FileItemId);
                FileTimestamps.Add(FileTimestamp);
                FileChecksums.Add(FileChecksum);
            }

            // All four lists grow together, so this only fails when the caller passes lists that
            // were already unequal.
            if (FileNames.Count != FileItemIds.Count)
            {
                throw new PwbException("PdmObject.GetFileItemInfos -> FileNames.Count != FileItemIds.Count ("
                    + FileNames.Count.ToString() + " != " + FileItemIds.Count.ToString() + ")", "");
            }
        }


        /// <summary>
        /// Retrieves single file information from expanded query result item.
        /// </summary>
        /// <param name="thisExpandResultItem">file item with additional information</param>
        /// <param name="FileName">file name value</param>
        /// <param name="FileItemId">file item id</param>
        /// <param name="FileTimestamp">file timestamp</param>
        /// <param name="FileChecksum">file checksum</param>
        private void GetFileItemInfosFromResult(Item thisExpandResultItem, 
            out string FileName, out string FileItemId,
            out string FileTimestamp, out string FileChecksum)
        {
            FileName = thisExpandResultItem.getProperty("filename");
            FileItemId = thisExpandResultItem.getID();
            FileTimestamp = thisExpandResultItem.getProperty("modified_on");
            // normalize UTC timestamp to match server disk format
            I18NSessionContext IOMCntxt = _PdmSessionInfoObject.GetEnvironmentAttributeValues().getI18NSessionContext();
            // The neutral timestamp is turned to UTC in a fixed format so it can be compared with
            // file times on disk.
            FileTimestamp = IOMCntxt.ConvertNeutralToUtcDateTime(FileTimestamp, "yyyy-MM-ddTHH:mm:ss");
            FileChecksum = thisExpandResultItem.getProperty("checksum");
        }

        /// <summary>
        /// Sets the claimed-is-new-generation attribute of the item to the given value and updates the item if it changed.
        /// </summary>
        /// <param name="itemObj">item to update</param>
        /// <param name="value">new attribute value</param>
        public void SetClaimedIsNewGenAttr(Item itemObj, bool value)
        {
            try
            {
                string property = value ? "1" : "0";
                this._Log.WriteLine("ArasUtil.PerformAction -> setting '" + _PdmSessionInfoObject.GetClaimedIsNewGenAttr() 
                    + "' to '" + property + "'", true);

                // Updates only on change, which saves a server call; any failure is logged and
                // swallowed.
                if (itemObj.getProperty(_PdmSessionInfoObject.GetClaimedIsNewGenAttr()) != property)
                {
                    itemObj.setProperty(_PdmSessionInfoObject.GetClaimedIsNewGenAttr(), property);
                    Item results = itemObj.apply("update");
                    this.RequireItem(results);
                }
            }
            catch (Exception e)
            {
                this._Log.WriteLine("ArasUtil.SetClaimedIsNewGenAttr -> caught '" + e.Message + "'", true);
            }
        }

        /// <summary>
        /// Write item xml to log file.
        /// </summary>
        /// <param name="ItemObj">Item object</param>
        public void WriteItemXml(Item ItemObj, string InfoStr = "")
        {
            string NodeXmlText = "";
            if ((ItemObj != null) && (ItemObj.node != null))
            {
                NodeXmlText = ItemObj.node.OuterXml;         
            }
            
            this.Log(InfoStr + " " + NodeXmlText);
        }

        /// <summary>
        /// Writes log message to logger.
        /// </summary>
        /// <param name="LogMsg">Log message</param>
        private void Log(string LogMsg) {
            if (this._Log != null) {
                this._Log.WriteLine(LogMsg, true);
            }
        }

        /// <summary>
        /// Gets the user item related to the current user's alias identity.
        /// </summary>
        /// <param name="innovator">innovator server connection</param>
        protected Item GetAliasItem(Innovator innovator)
        {
            ExpandUtil expandUtil = new ExpandUtil(this);
            // Null means the user has no alias relationship; that is not an error.
            Item userWithApplicationIdentity = expandUtil.GetSingleRelatedItem(innovator, innovator.getUserID(), "Alias", true);

            if (userWithApplicationIdentity == null)
            {
                return null;
            }
            
            this.RequireItem(userWithApplicationIdentity);

            Item userItem = userWithApplicationIdentity.getPropertyItem("related_id");
            this.RequireItem(userItem);
            return userItem;
        }

        /// <summary>
        /// Values match the integers passed on to CommonUtil.DeleteRelation.
        /// </summary>
        public enum VersionMode
        {
            Unspecified = -1,
            KeepVersion = 0,
            NewVersion = 1,
        }

        private delegate void ItemCallback(Item ItemObj);
    }
}

/*
 * Creates and reads serial-range configuration data in Aras, and finds the instance relationship
 * items beneath multi-quantity relations. Range expressions and range items are created through
 * ArasUtil and linked by a TS_ConfExprBOMConfig relationship. Ids are then written onto instance
 * relationship items under the session's configuration-expression attribute.
 * GetRangeConfigInfoOnRelation reads that attribute back as the id of a TS_ConfigurationExpression
 * and follows the link to the ranges. Instance lookup uses a one-level PdmTree expansion when a
 * configuration context is given and a direct relationship query otherwise; same-named instances
 * keep the item whose modified_on string sorts later.
 */
#region Using directives

using System;
using System.Collections.Generic;
using PwbServerAddin.PdmActions;
using Aras.IOM;
using PwbServerAddin.Base;
using System.Linq;
using PwbArasCommon;

#endregion Using directives

namespace PwbServerAddin.BomConfig
{
    /// <summary>
    /// Provides methods to set up the data model for configurations in Aras
    /// </summary>
    internal class ConfigFilterUtil
    {
        /// <summary>
        /// The innovator
        /// </summary>
        private readonly Innovator _Innovator;

        /// <summary>
        /// Object holding various session information
        /// </summary>
        private readonly PdmSessionInfo _PdmSessionInfoObj;

        /// <summary>
        /// Log output
        /// </summary>
        private TempFileWriter _Log;

        /// <summary>
        /// ArasUtil-object
        /// </summary>
        private readonly ArasUtil _ArasUtilObj;

        /// <summary>
        /// Constructor
        /// </summary>
        public ConfigFilterUtil(Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj, TempFileWriter Log)
        {
            // Every method shares these four fields, so one instance serves one Innovator
            // connection and one log.
            _Innovator = InnovatorObj;
            _PdmSessionInfoObj = PdmSessionInfoObj;
            // _Log is the only field not declared readonly, because it is passed by ref to the
            // PdmRelation, PdmObject and PdmTree constructors, and C# allows a readonly field to
            // be passed by ref only inside a constructor.
            _Log = Log;
            // The ArasUtil helper is built here from the same session info and log the caller
            // passed in.
            _ArasUtilObj = new ArasUtil(_PdmSessionInfoObj, _Log);
        }

        /// <summary>
        /// Adds a serial number range configuration expression in Aras
        /// </summary>
        public Item CreateSerialRangeConfigExpression(string NameStr, string BooleanOperationStr)
        {
            // Only ts_name and ts_operation are set, and the boolean operation string is stored
            // unchanged; the dictionary overload does the creation.
            IDictionary<string, string> AttributesConfigExpression = new Dictionary<string, string>();
            AttributesConfigExpression.Add("ts_name", NameStr);
            AttributesConfigExpression.Add("ts_operation", BooleanOperationStr);
            return CreateSerialRangeConfigExpression(AttributesConfigExpression);
        }

        /// <summary>
        /// Adds a serial number range configuration expression in Aras
        /// </summary>
        public Item CreateSerialRangeConfigExpression(IDictionary<string, string> AttributesConfigExpression)
        {
            // The item is created with the session's configuration-expression type and an empty
            // string as third argument, where the range item overload passes "Serial Range". The
            // result goes through CheckItem before it is returned.
            Item NewlyCreatedConfigExprItem = _ArasUtilObj.CreateItem(_Innovator, _PdmSessionInfoObj.ConfigurationExpressionType(), "", AttributesConfigExpression);
            _ArasUtilObj.CheckItem(NewlyCreatedConfigExprItem, "ConfigFilterUtil.CreateSerialRangeConfigItemAndExpression -> NewlyCreatedConfigExprItem !");
            return NewlyCreatedConfigExprItem;
        }

        /// <summary>
        /// Adds a serial number range Aras configuration item
        /// </summary>
        public Item CreateSerialRangeConfigItem(string NameStr, int StartOfRange, int EndOfRange)
        {
            // Bounds are stored as strings. For example, ("A", 5, 12) gives ts_range_from "5" and
            // ts_range_to "12", which GetRangeDataFromConfigItem later parses back to 5 and 12.
            string RangeStartStr = StartOfRange.ToString();
            string RangeEndStr = EndOfRange.ToString();
            IDictionary<string, string> AttributesConfigItem = new Dictionary<string, string>();
            AttributesConfigItem.Add("ts_name", NameStr);
            AttributesConfigItem.Add("ts_range_from", RangeStartStr);
            AttributesConfigItem.Add("ts_range_to", RangeEndStr);
            return CreateSerialRangeConfigItem(AttributesConfigItem);
        }

        /// <summary>
        /// Adds a serial number range Aras configuration item
        /// </summary>
        public Item CreateSerialRangeConfigItem(IDictionary<string, string> AttributesConfigItem)
        {
            // The dictionary is passed through unchanged. A caller using this overload directly
            // must supply ts_range_from and ts_range_to as integer strings, or reading the range
            // back later throws.
            Item NewlyCreatedConfigItem = _ArasUtilObj.CreateItem(_Innovator, _PdmSessionInfoObj.BomConfigurationType(), "Serial Range", AttributesConfigItem);
            _ArasUtilObj.CheckItem(NewlyCreatedConfigItem, "ConfigFilterUtil.CreateSerialRangeConfigItemAndExpression -> NewlyCreatedConfigItem !");
            return NewlyCreatedConfigItem;
        }

        /// <summary>
        /// Creates a relationship between a configuration expression and a configuration item
        /// </summary>
        public Item CreateConfigExprToConfigItemRelation(Item NewlyCreatedConfigExprItem, Item NewlyCreatedConfigItem)
        {
            // The expression item is locked before the relationship is added and unlocked
            // afterwards. lockItem returns an Item, so the variable is reassigned and then passed
            // by ref, which lets CreateRelation replace it again.
            NewlyCreatedConfigExprItem = NewlyCreatedConfigExprItem.lockItem();
            string RelLogString;
            // The expression is the source and the range item the related item of a
            // TS_ConfExprBOMConfig relationship, the same type GetRangeConfigInfoOnRelation
            // follows when reading ranges. Any text returned in RelLogString is only logged, not
            // treated as a failure.
            Item NewlyCreatedRelation = _ArasUtilObj.CreateRelation(_Innovator, ref NewlyCreatedConfigExprItem, NewlyCreatedConfigItem, "TS_ConfExprBOMConfig", null, ArasUtil.Versioning.False, _PdmSessionInfoObj.CreateDeleteRelsUpdSrcItem(), out RelLogString);
            if (!_ArasUtilObj.IsNullOrEmpty(RelLogString))
            {
                _Log.WriteLine("ConfigFilterUtil.CreateConfigExprToConfigItemRelation -> LogMsg:[" + RelLogString + "]", true);
            }
            _ArasUtilObj.CheckItem(NewlyCreatedRelation, "ConfigFilterUtil.CreateSerialRangeConfigItemAndExpression -> NewlyCreatedRelation !");
            // Unlocking acts on whatever item reference CreateRelation left in the variable; the
            // relationship item, not the expression, is returned.
            NewlyCreatedConfigExprItem = NewlyCreatedConfigExprItem.unlockItem();
            return NewlyCreatedRelation;
        }

        /// <summary>
        /// Sets the id of a config item on a passed relation item
        /// </summary>
        public Item SetConfigItemIdToRelation(Item RelationItem, string ConfigItemId)
        {
            // Sends an edit with action "update" carrying only the id and one property, so no
            // other property of the relation item is sent. The type is taken from the passed item,
            // so BOM and CAD instance relationships are handled alike.
            Item UpdateItem = _Innovator.newItem(RelationItem.getType(), "update");
            UpdateItem.setID(RelationItem.getID());
            UpdateItem.setProperty(_PdmSessionInfoObj.ConfigurationExpressionAttribute(), ConfigItemId);
            // The apply result goes back without a CheckItem, so handling any error is up to the
            // caller.
            Item ResultItem = UpdateItem.apply();
            return ResultItem;
        }

        /// <summary>
        /// Sets two passed Aras configuration items for two passed everything on activity relationship items (these relationship items have
        /// the instance names set for their two attributes "pwbConfExprItemFromInstRel" and "pwbConfExprItemToInstRel"
        /// </summary>
        public void SetConfigToInstances(string ExistingInstanceName, string NewInstanceName, Item MultiQtyRelItem, Item ConfigItemForExistingInstance, Item ConfigItemForNewInstance, string ConfigurationContext)
        {
            _Log.WriteLine("ConfigFilterUtil.SetConfigToInstances -> ExistingInstanceName:'" + ExistingInstanceName + "', NewInstanceName:'" + NewInstanceName + "'", true);

            //At first, we will need the real instance relationship items
            Item ExistingInstanceItem = null;
            Item NewInstanceItem = null;
            // Both relationship items are found under the same multi-quantity relation and
            // configuration context. GetInstanceRelationItems throws if either name is missing, so
            // nothing is written unless both instances exist.
            GetInstanceRelationItems(ExistingInstanceName, NewInstanceName, MultiQtyRelItem, ConfigurationContext, out ExistingInstanceItem, out NewInstanceItem);
            _Log.WriteLine("ConfigFilterUtil.SetConfigToInstances -> ExistingInstanceItem:'" + ExistingInstanceItem.getID() + "', NewInstanceItem:'" + NewInstanceItem.getID() + "' -> ConfigItemForExistingInstance:'" + ConfigItemForExistingInstance.getID() + "', ConfigItemForNewInstance:'" + ((ConfigItemForNewInstance == null) ? null : ConfigItemForNewInstance.ToString()) + "'", true);

            //Replace the relevant config item id in the relationship items for the data model to be conclusive
            SetConfigItemIdToRelation(ExistingInstanceItem, ConfigItemForExistingInstance.getID());
            // The two writes are separate server updates, with the existing instance written
            // first; the first update is already applied when the second runs, and nothing here
            // reverses it.
            SetConfigItemIdToRelation(NewInstanceItem, ConfigItemForNewInstance.getID());
        }

        /// <summary>
        /// Gets all the disjunct serial range configuration expressions and configuration items related to one passed everything below
        /// activity relationship item
        /// </summary>
        public void GetRangeConfigInfoOnRelation(Item MultiQtyRelItem, string InstanceName, string ConfigurationContext, out List<int> StartRanges, out List<int> EndRanges, int GlobalStartRange = 1, int GlobalEndRange = 9999)
        {
            // The results are two parallel lists: entry i of StartRanges pairs with entry i of
            // EndRanges. For example, an expression linked to ranges 1–10 and 20–30 gives
            // StartRanges [1, 20] and EndRanges [10, 30], in the order the server returns the
            // links.
            StartRanges = new List<int>();
            EndRanges = new List<int>();

            //Get the actual related instance relationship item
            Item RelatedInstRelItem = GetRelInstanceItem(InstanceName, MultiQtyRelItem, ConfigurationContext);

            //First, get the configuration expression item related to the passed instance relationship item
            string ConfigExprItemKey = RelatedInstRelItem.getProperty(_PdmSessionInfoObj.ConfigurationExpressionAttribute());
            // An empty attribute, and below a null lookup, both fall back to the single global
            // range (1 to 9999 by default). An expression with no linked range items is an error
            // instead.
            if (_ArasUtilObj.IsNullOrEmpty(ConfigExprItemKey))
            {
                _Log.WriteLine("ConfigFilterUtil.GetRangeConfigInfoOnRelation -> ConfigExprItemKey is null or empty", true);
                StartRanges.Add(GlobalStartRange);
                EndRanges.Add(GlobalEndRange);
                return;
            }

            //Try to find the actual related configuration expression item
            string ConfigExprItemType = "TS_ConfigurationExpression";
            Item ConfigExprItem = _Innovator.getItemById(ConfigExprItemType, ConfigExprItemKey);
            if (ConfigExprItem == null)
            {
                // If no configuration expression item is set yet: the everything below can be used completely
                _Log.WriteLine("ConfigFilterUtil.GetRangeConfigInfoOnRelation -> ConfigExprItem == null !", true);
                StartRanges.Add(GlobalStartRange);
                EndRanges.Add(GlobalEndRange);
                return;
            }

            //Get the related configuration ranges
            List<Item> ConfigExprRels = GetRelatedItems(ConfigExprItem, "TS_ConfExprBOMConfig");
            // Count is never negative, so this fires on an empty list, which GetRelatedItems also
            // returns when its query gives null.
            if (ConfigExprRels.Count <= 0)
            {
                _Log.WriteLine("ConfigFilterUtil.GetRangeConfigInfoOnRelation -> no related BOM config items !", true);
                throw new PwbException("No related BOM config items !");
            }

            //Now read the configuration range information
            foreach (Item CurConfigExprRelItem in ConfigExprRels)
            {
                _ArasUtilObj.CheckItem(CurConfigExprRelItem);
                int RangeFromInt = 0;
                int RangeToInt = 0;
                // Each element is already the related range item, not the relationship, because
                // GetRelatedItems is called without GetRelationItems. One unparsable bound throws
                // and aborts the whole read, discarding ranges already collected.
                GetRangeDataFromConfigItem(CurConfigExprRelItem, out RangeFromInt, out RangeToInt);
                _Log.WriteLine("ConfigFilterUtil.GetRangeConfigInfoOnRelation -> current range:'" + RangeFromInt.ToString() + "' -> '" + RangeToInt.ToString() + "'", true);
                StartRanges.Add(RangeFromInt);
                EndRanges.Add(RangeToInt);
            }
        }

        /// <summary>
        /// Helper method to get number range attribute values from an Aras config item
        /// </summary>
        private void GetRangeDataFromConfigItem(Item BomConfigItem, out int StartRange, out int EndRange)
        {
            // Reads the attributes written by CreateSerialRangeConfigItem. int.TryParse uses the
            // current culture and allows surrounding whitespace and a leading sign, so " 5" gives
            // 5, while "5.0", an empty value or a missing property throws.
            string RangeFromAttr = "ts_range_from";
            string RangeToAttr = "ts_range_to";
            string RangeFromStr = BomConfigItem.getProperty(RangeFromAttr);
            string RangeToStr = BomConfigItem.getProperty(RangeToAttr);
            _Log.WriteLine("ConfigFilterUtil.GetRangeDataFromConfigItem -> , RangeFromStr:'" + RangeFromStr + "', RangeToStr:'" + RangeToStr + "'", true);
            if (!int.TryParse(RangeFromStr, out StartRange))
            {
                _Log.WriteLine("ConfigFilterUtil.GetRangeDataFromConfigItem -> RangeFromStr:'" + RangeFromStr + "' is not valid !", true);
                throw new PwbException("'" + RangeFromAttr + "' ('" + RangeFromStr + "') is not valid !");
            }
            // The start is checked before the end, so when both are invalid only the start is
            // reported.
            if (!int.TryParse(RangeToStr, out EndRange))
            {
                _Log.WriteLine("ConfigFilterUtil.GetRangeDataFromConfigItem -> RangeToStr:'" + RangeToStr + "' is not valid !", true);
                throw new PwbException("'" + RangeToAttr + "' ('" + RangeToStr + "') is not valid !");
            }
        }

        /// <summary>
        /// Gets the related items of the passed source item
        /// </summary>
        private List<Item> GetRelatedItems(Item SourceItem, string RelationType, bool GetRelationItems = false)
        {
            // With GetRelationItems false (the default), each relationship's related_id is fetched
            // as its own item. With true, the relationship items themselves are returned and no
            // further queries are made.
            _ArasUtilObj.CheckItem(SourceItem);
            List<Item> RetItemList = new List<Item>();
            // Queries every relationship of the given type whose source_id is the source item's
            // id.
            Item GetRelatedItemsItem = _Innovator.newItem(RelationType, "get");
            GetRelatedItemsItem.setProperty("source_id", SourceItem.getID());
            GetRelatedItemsItem = GetRelatedItemsItem.apply();
            if (GetRelatedItemsItem == null)
            {
                _Log.WriteLine("ConfigFilterUtil.GetRelatedItems -> RelatedItems == null", true);
                return RetItemList;
            }

            List<Item> GetRelatedItemsItemList = new List<Item>();
            // i holds the item count, captured once, and j runs from 0 up to it.
            for (int i = GetRelatedItemsItem.getItemCount(), j = 0; j < i; j++)
            {
                Item CurRelatedItem = GetRelatedItemsItem.getItemByIndex(j);
                GetRelatedItemsItemList.Add(CurRelatedItem);
            }
            // Returning here skips CheckItem on the relationship items; only the resolving path
            // below checks each item.
            if (GetRelationItems)
            {
                return GetRelatedItemsItemList;
            }

            foreach (Item CurRelatedItem in GetRelatedItemsItemList)
            {
                _ArasUtilObj.CheckItem(CurRelatedItem);
                // related_id carries its item type as an attribute, which getItemById needs
                // together with the id.
                string RelatedType = CurRelatedItem.getPropertyAttribute("related_id", "type");
                string RelatedItemIdStr = CurRelatedItem.getProperty("related_id");

                _Log.WriteLine("ConfigFilterUtil.GetRelatedItems -> RelatedItemType:'" + RelatedType + "', RelatedItemId:'" + RelatedItemIdStr + "'", true);

                // One server call per relationship, so the number of queries grows with the number
                // of linked items.
                Item RelatedItemOfCurRelatedItem = _Innovator.getItemById(RelatedType, RelatedItemIdStr);
                _ArasUtilObj.CheckItem(RelatedItemOfCurRelatedItem);
                RetItemList.Add(RelatedItemOfCurRelatedItem);
            }
            return RetItemList;
        }

        /// <summary>
        /// Helper method to get the related everything below everything related before items
        /// </summary>
        private void GetInstanceRelationItems(string InstanceName1, string InstanceName2, Item MultiQtyRelItem, string ConfigurationContext, out Item InstanceItem1, out Item InstanceItem2)
        {
            // Use PwbPdmRelation for that purpose
            PdmRelation CurPdmRelationObject = new PdmRelation(_Innovator, _PdmSessionInfoObj, MultiQtyRelItem, true, ref _Log, "*", "*");
            // Setting the context before GetInstanceInfoInMultiQuantityRel makes that method take
            // the configured path when the context is non-empty.
            CurPdmRelationObject.ExpandedInConfigurationContext = ConfigurationContext;

            // Found instances
            IDictionary<string, ChildPartInstanceInfo> InstanceInfoDict = null;
            // This dictionary is used only to confirm both names exist and to log transformation
            // and description. The items themselves come from GetRelInstanceItem, which builds its
            // own PdmRelation and reads the instances again for each name.
            GetInstanceInfoInMultiQuantityRel(CurPdmRelationObject, out InstanceInfoDict, false, "", false);

            // Try to find instance name
            if (!InstanceInfoDict.ContainsKey(InstanceName1))
            {
                // The first name is checked and resolved before the second is checked, so a
                // missing second name throws after the first lookup has already run.
                throw new PwbException("ConfigFilterUtil.GetInstanceRelationItems -> instance name '" + InstanceName1 + "' not found in multi quantity relation (1/2) !");
            }
            InstanceItem1 = GetRelInstanceItem(InstanceName1, MultiQtyRelItem, ConfigurationContext);

            // Second instance
            if (!InstanceInfoDict.ContainsKey(InstanceName2))
            {
                throw new PwbException("ConfigFilterUtil.GetInstanceRelationItems -> instance name '" + InstanceName2 + "' not found in multi quantity relation (2/2) !");
            }
            InstanceItem2 = GetRelInstanceItem(InstanceName2, MultiQtyRelItem, ConfigurationContext);

            // Log
            ChildPartInstanceInfo Instance1 = InstanceInfoDict[InstanceName1];
            ChildPartInstanceInfo Instance2 = InstanceInfoDict[InstanceName2];
            _Log.WriteLine("ConfigFilterUtil.GetInstanceRelationItems -> instance 1: '" + InstanceName1 + "' / '" + Instance1.TrafoMatrix + "' / '" + Instance1.InstanceDescription + "'", true);
            _Log.WriteLine("ConfigFilterUtil.GetInstanceRelationItems -> instance 2: '" + InstanceName2 + "' / '" + Instance2.TrafoMatrix + "' / '" + Instance2.InstanceDescription + "'", true);
        }

        /// <summary>
        /// Application of PwbPdmRelation to get ONE instance (better: the relation item between two instances)
        /// </summary>
        private Item GetRelInstanceItem(string InstanceName, Item MultiQtyRelItem, string ConfigurationContext)
        {
            // Use PwbPdmRelation for that purpose
            PdmRelation CurPdmRelationObject = new PdmRelation(_Innovator, _PdmSessionInfoObj, MultiQtyRelItem, true, ref _Log, "*", "*");
            // Same setup as GetInstanceRelationItems. The item returned is the InstRelItem stored
            // for the name, which, after duplicate handling, is the one whose modified_on sorts
            // last among same-named instances.
            CurPdmRelationObject.ExpandedInConfigurationContext = ConfigurationContext;

            // Found instances
            IDictionary<string, ChildPartInstanceInfo> InstanceInfoDict = null;
            GetInstanceInfoInMultiQuantityRel(CurPdmRelationObject, out InstanceInfoDict, false, "", false);

            // Try to find instance name
            if (!InstanceInfoDict.ContainsKey(InstanceName))
            {
                throw new PwbException("ConfigFilterUtil.GetRelInstanceItem -> instance name '" + InstanceName + "' not found in multi quantity relation !");
            }
            Item RetItem = InstanceInfoDict[InstanceName].InstRelItem;
            _ArasUtilObj.CheckItem(RetItem);
            return RetItem;
        }

        /// <summary>
        /// The code from PSHIFT to get information of type 'instance in multi quantity relation'
        /// </summary>
        public void GetInstanceInfoInMultiQuantityRel(PdmRelation MultiQuantityRel, out IDictionary<string, ChildPartInstanceInfo> InstanceInfoDict, bool AdditionalLogInfo = false, string LogOutputInfo = "", bool IgnoreInstanceWithoutName = false)
        {
            // The expanded configuration context
            string CurrentExpandedConfContext = MultiQuantityRel.ExpandedInConfigurationContext;

            // Create the output dictionary
            InstanceInfoDict = new Dictionary<string, ChildPartInstanceInfo>();

            // Ignore specific kinds of relations
            string PdmMainClass = string.Empty, PdmSubClass = string.Empty;
            // Main class and subclass come back through ref parameters initialised to empty
            // strings.
            MultiQuantityRel.GetPdmClassInformation(ref PdmMainClass, ref PdmSubClass);
            // && binds tighter than ||. Instances are therefore skipped for a CAD document
            // structure whose subclass differs from the configured one, and for any design-table
            // relation. In both cases the caller gets an empty dictionary, so GetRelInstanceItem
            // then throws with "not found".
            if (PdmMainClass == GetSessionInfo().GetCadDocStructMainClass() && PdmSubClass != GetSessionInfo().GetCadDocStructSubClass() ||
                PdmMainClass == GetSessionInfo().GetDesignTableRelationType())
            {
                return;
            }

            // Different relation types, depending on the type of the multi quantity relation
            bool UseBomInstance = MultiQuantityRel.GetPdmMainClass().Equals(GetSessionInfo().GetArasBomPartStructMainClass());
            // The BOM part structure uses the BOM instance type; every other main class, including
            // CAD document structures, uses the CAD instance type.
            string InstanceRelationType = UseBomInstance ? GetSessionInfo().GetArasBomInstanceType() : GetSessionInfo().GetArasCadInstanceType();

            // Two different types of instance lists: configured / not configured
            List<Item> InstRelItemList = new List<Item>();
            if (!_ArasUtilObj.IsNullOrEmpty(CurrentExpandedConfContext))
            {
                _Log.WriteLine("ConfigFilterUtil.GetInstanceInfoInMultiQuantityRel -> configuration context:'" + CurrentExpandedConfContext + "'", true);

                // The configured path receives the raw Aras item inside the relation object and
                // expands again from that relation's source item. Only the values of the result
                // are kept, because the keys are recomputed below from InstanceNameAttr.
                IDictionary<string, Item> ConfiguredInstanceItemDict = GetConfiguredInstanceItems(MultiQuantityRel.InternalItem, CurrentExpandedConfContext);

                // Store information in result lists
                foreach (KeyValuePair<string, Item> CurDictEntry in ConfiguredInstanceItemDict)
                {
                    InstRelItemList.Add(CurDictEntry.Value);
                }
            }
            else
            {
                // Regular Items
                _Log.WriteLine("ConfigFilterUtil.GetInstanceInfoInMultiQuantityRel -> no configuration context", true);

                //Get the instances
                Item InstanceRelationResult = MultiQuantityRel.InternalItem.fetchRelationships(InstanceRelationType);
                // An error result becomes a PwbException. Otherwise the XPath picks the instance
                // relationships of InstanceRelationType nested under the result.
                if (InstanceRelationResult.isError())
                {
                    throw new PwbException("ConfigFilterUtil.GetInstanceInfoInMultiQuantityRel -> Result.isError():'" + InstanceRelationResult.getErrorString() + "'");
                }

                //Get all instances stored in the result
                Item InstanceRelationList = InstanceRelationResult.getItemsByXPath("//Item/Relationships/Item[@type='" + InstanceRelationType + "']");
                int OccurrenceCount = InstanceRelationList.getItemCount();
                _Log.WriteLine("ConfigFilterUtil.GetInstanceInfoInMultiQuantityRel -> Count: '" + OccurrenceCount.ToString() + "'", true);

                //Instance Relations list
                for (int i = 0; i < OccurrenceCount; i++)
                {
                    Item InstanceRelationItem = InstanceRelationList.getItemByIndex(i);
                    InstRelItemList.Add(InstanceRelationItem);
                }
            }
            _Log.WriteLine("ConfigFilterUtil.GetInstanceInfoInMultiQuantityRel -> InstRelItemList.Count:'" + InstRelItemList.Count.ToString() + "'", true);

            // Set attributes depending on the type of the multi quantity relation
            string InstanceNameAttr = UseBomInstance ? GetSessionInfo().GetBomInstNameAttr() : GetSessionInfo().GetCadInstNameAttr();
            // Name, transformation and description attributes follow the same BOM/CAD choice as
            // the instance type above.
            string TrafoAttr = UseBomInstance ? GetSessionInfo().GetBomInstTrafoAttr() : GetSessionInfo().GetCadInstTrafoAttr();
            string InstanceDescAttr = UseBomInstance ? GetSessionInfo().GetBomInstDescAttr() : GetSessionInfo().GetCadInstDescAttr();
            // AdditionalLogInfo switches from one short log line per instance to a detailed line.
            // For nameless instances, that line also carries the raw XML of the item.
            if (AdditionalLogInfo)
            {
                _Log.WriteLine("ConfigFilterUtil.GetInstanceInfoInMultiQuantityRel ('" + LogOutputInfo + "') -> UseBomInstance:'" + UseBomInstance + "', InstanceRelType:'" + InstanceRelationType + "', CadInstanceNameAttr:'" + InstanceNameAttr + "', CadTrafoAttr:'" + TrafoAttr + "', CadInstanceDescAttr:'" + InstanceDescAttr + "'", true);
            }

            //Fill the dictionary
            int InstRelItemListCount = InstRelItemList.Count;
            for (int k = 0; k < InstRelItemListCount; k++)
            {
                Item CurInstItem = InstRelItemList[k];
                string CurInstanceName = CurInstItem.getProperty(InstanceNameAttr);
                string CurTrafoMatrix = CurInstItem.getProperty(TrafoAttr);
                string CurInstanceDescription = CurInstItem.getProperty(InstanceDescAttr);
                if (!AdditionalLogInfo)
                {
                    _Log.WriteLine("ConfigFilterUtil.GetInstanceInfoInMultiQuantityRel -> CurrentBomInstanceName:'" + CurInstanceName + "'", true);
                }
                else
                {
                    string ItemStr = "";
                    // The XML dump is tried only for null or empty names, and any exception while
                    // reading it is logged so the loop goes on.
                    if (_ArasUtilObj.IsNullOrEmpty(CurInstanceName))
                    {
                        try
                        {
                            if (CurInstItem.node.OuterXml != null)
                            {
                                ItemStr = CurInstItem.node.OuterXml;
                            }
                        }
                        catch (Exception exc)
                        {
                            _Log.WriteLine("ConfigFilterUtil.GetInstanceInfoInMultiQuantityRel -> exception:'" + exc.Message + "'", true);
                            _Log.WriteLine(exc.StackTrace, true);
                        }
                    }
                    _Log.WriteLine("ConfigFilterUtil.GetInstanceInfoInMultiQuantityRel ('" + LogOutputInfo + "') -> instance (" + (k + 1).ToString() + "/" + InstRelItemListCount.ToString() + "): '" + CurInstanceName + "' / '" + CurTrafoMatrix + "' / '" + CurInstanceDescription + "', item:'" + ItemStr + "'", true);
                }

                //Instance name is empty ?
                if (CurInstanceName == null)
                {
                    // Only null counts as missing here; an empty string reaches the else branch
                    // and becomes a dictionary key. Both calls in this class pass
                    // IgnoreInstanceWithoutName as false, so for them the first nameless instance
                    // aborts the whole read.
                    _Log.WriteLine("ConfigFilterUtil.GetInstanceInfoInMultiQuantityRel -> instance name is null !", true);
                    if (IgnoreInstanceWithoutName)
                    {
                        _Log.WriteLine("ConfigFilterUtil.GetInstanceInfoInMultiQuantityRel -> ignoring this instance here", true);
                    }
                    else
                    {
                        throw new PwbException("The instance name is null");
                    }
                }
                else
                {
                    if (InstanceInfoDict.ContainsKey(CurInstanceName))
                    {
                        _Log.WriteLine("ConfigFilterUtil.GetInstanceInfoInMultiQuantityRel -> the dictionary already contains key", true);
                        // Instance is already stored, the newer one is kept
                        ChildPartInstanceInfo ExistingPartInstanceInfo = InstanceInfoDict[CurInstanceName];
                        // InstRelItem is set on every entry added below, so each duplicate is
                        // compared by modified_on. A duplicate that does not sort later is
                        // dropped.
                        if (ExistingPartInstanceInfo.InstRelItem != null)
                        {
                            Item ExistingRelItem = ExistingPartInstanceInfo.InstRelItem;
                            // If the new item's modified_on string sorts after the existing one,
                            // the new item wins; on a tie the first item read is kept.
                            if (ExistingItemIsOlder(ExistingRelItem, CurInstItem))
                            {
                                _Log.WriteLine("ConfigFilterUtil.GetInstanceInfoInMultiQuantityRel -> ModifiedOnNew > ModifiedOnExisting, replacing the instance", true);

                                // The new instance is NEWER than the already existing one
                                ChildPartInstanceInfo CurPartInstanceInfo = InstanceInfoDict[CurInstanceName];
                                CurPartInstanceInfo.InstRelItem = CurInstItem;
                                CurPartInstanceInfo.InstanceDescription = CurInstanceDescription;
                                CurPartInstanceInfo.TrafoMatrix = CurTrafoMatrix;

                                // Replace dict item
                                InstanceInfoDict[CurInstanceName] = CurPartInstanceInfo;
                            }
                            else
                            {
                                _Log.WriteLine("ConfigFilterUtil.GetInstanceInfoInMultiQuantityRel -> ModifiedOnNew <= ModifiedOnExisting, not replacing the instance", true);
                            }
                        }
                    }
                    else
                    {
                        _Log.WriteLine("ConfigFilterUtil.GetInstanceInfoInMultiQuantityRel -> the dictionary does not contain the key yet", true);

                        //Create the entry in the dictionary
                        ChildPartInstanceInfo CurPartInstanceInfo = new ChildPartInstanceInfo(CurInstanceName, CurTrafoMatrix, CurInstanceDescription, _PdmSessionInfoObj);

                        // An Aras item is possible
                        CurPartInstanceInfo.InstRelItem = CurInstItem;

                        // Add the instance to the dictionary
                        _Log.WriteLine("ConfigFilterUtil.GetInstanceInfoInMultiQuantityRel -> adding the key to the dictionary", true);
                        InstanceInfoDict.Add(CurInstanceName, CurPartInstanceInfo);
                    }
                }
            }

            // Final log
            foreach (KeyValuePair<string, ChildPartInstanceInfo> CurInstanceEntry in InstanceInfoDict)
            {
                _Log.WriteLine("ConfigFilterUtil.GetInstanceInfoInMultiQuantityRel -> '" + CurInstanceEntry.Key + "' -> '" + CurInstanceEntry.Value.InstanceName + "'", true);
            }
        }

        /// <summary>
        /// The code from PSHIFT to add an instance to the multi quantity relation
        /// </summary>
        public Item AddInstanceToMultiQuantityRel(ref string InstanceName, string TrafoMatrix, string InstanceDescription, PdmRelation MultiQuantityRelObj, bool CheckForDuplicateInstances = true, IDictionary<string,string> AdditionalInfoDict = null, string Copied2DProductRelId = null, string ReplacesId = null, string PartFamilyInstanceName = null)
        {
            // With CheckForDuplicateInstances true (the default), a name already in the relation's
            // InstanceRelationDict returns null and creates nothing. The check uses the name as
            // passed, before any renaming by the custom method below.
            if (CheckForDuplicateInstances)
            {
                if (MultiQuantityRelObj.InstanceRelationDict.ContainsKey(InstanceName))
                {
                    return null;
                }
            }
            _Log.WriteLine("ConfigFilterUtil.AddInstanceToMultiQuantityRel -> adding instance '" + InstanceName + "' to '" + MultiQuantityRelObj.GetPdmMainClass() + " relation':'" + MultiQuantityRelObj.GetRelatedObjectsInfoString(false) + ".", true);

            // Decide which instance type to use
            string InstanceType = _PdmSessionInfoObj.GetArasBomInstanceType();

            // Those are the default attribute names
            string InstanceNameAttr = _PdmSessionInfoObj.GetBomInstNameAttr();
            string TrafoAttr = _PdmSessionInfoObj.GetBomInstTrafoAttr();
            string InstanceDescAttr = _PdmSessionInfoObj.GetBomInstDescAttr();
            string Cad2DProductRelIdAttr = null;

            // If the class is different, name, trafo and desc need other attribute names
            if (MultiQuantityRelObj.GetPdmMainClass() != _PdmSessionInfoObj.GetArasBomPartStructMainClass())
            {
                // Every main class other than the BOM part structure switches to the CAD type and
                // attributes. Only this side has a 2D product relation id attribute, so for BOM
                // relations Copied2DProductRelId is ignored.
                InstanceType = _PdmSessionInfoObj.GetArasCadInstanceType();
                InstanceNameAttr = _PdmSessionInfoObj.GetCadInstNameAttr();
                TrafoAttr = _PdmSessionInfoObj.GetCadInstTrafoAttr();
                InstanceDescAttr = _PdmSessionInfoObj.GetCadInstDescAttr();
                Cad2DProductRelIdAttr = _PdmSessionInfoObj.GetCadInst2DProductRelIdAttr();
            }

            // Create attributes for the item to be created
            IDictionary<string, string> AttributesDict = new Dictionary<string, string>();
            // Dictionary.Add throws on a repeated key, so creation fails here if the session maps
            // two of these attributes to the same name.
            AttributesDict.Add(InstanceNameAttr, InstanceName);
            AttributesDict.Add(TrafoAttr, TrafoMatrix);
            AttributesDict.Add(InstanceDescAttr, InstanceDescription);

            // Add 2D product ID if needed
            if (!string.IsNullOrEmpty(Cad2DProductRelIdAttr) && !string.IsNullOrEmpty(Copied2DProductRelId))
            {
                AttributesDict.Add(Cad2DProductRelIdAttr, Copied2DProductRelId);
            }

            // Add part family instance name
            if (!string.IsNullOrEmpty(PartFamilyInstanceName))
            {
                // The part family attribute is added on both BOM and CAD paths whenever a name is
                // given.
                AttributesDict.Add(_PdmSessionInfoObj.GetPartFamilyInstanceNameAttr(), PartFamilyInstanceName);
            }

            // Check for configured multi quantity relations
            if (MultiQuantityRelObj.GetPdmMainClass() != _PdmSessionInfoObj.GetArasBomPartStructMainClass())
            {
                //Allow customers to define own attribute creation functionality
                string CustomServerMethodName = _PdmSessionInfoObj.CustomMethod_PreProcRelInstCreAttrs();
                // The customization hook runs only for non-BOM relations and only when the session
                // names a method. It receives the source, target and relation items, the
                // relation's current local instance names, the attributes built so far and the
                // active configuration name.
                if (!string.IsNullOrEmpty(CustomServerMethodName))
                {
                    Item CustomMethodItem = _ArasUtilObj.CreateMethodItem(CustomServerMethodName);
                    CustomMethodItem.setPropertyItem("SourceItem", MultiQuantityRelObj.GetSourcePdmObject().InternalItem);
                    CustomMethodItem.setPropertyItem("TargetItem", MultiQuantityRelObj.GetTargetPdmObject().InternalItem);
                    CustomMethodItem.setPropertyItem("RelationItem", MultiQuantityRelObj.InternalItem);

                    PwbServerApi CustomMethodServerApi = new PwbServerApi(CustomMethodItem, null, null);
                    CustomMethodItem.setProperty("InstanceNames", CustomMethodServerApi.StringListToString(MultiQuantityRelObj.GetLocalInstancenames()));

                    Item DialogAttrsItem = _ArasUtilObj.DialogAttrsDictionaryToItem(_Innovator, AttributesDict);
                    CustomMethodItem.setPropertyItem("InputPdmAttrs", DialogAttrsItem);
                    // Pass active PWB configuration
                    CustomMethodItem.setProperty(_PdmSessionInfoObj.PwbConfigurationItemNameStr, _PdmSessionInfoObj.SessionInfoDataObj.ActiveConfigurationObj.Name);

                    Item CustomMethodResultItem = CustomMethodItem.apply();
                    _ArasUtilObj.CheckItem(CustomMethodResultItem);
                    // The attribute dictionary is replaced entirely by what the custom method
                    // returns, so any attribute it leaves out is not sent on creation.
                    AttributesDict = _ArasUtilObj.DialogAttrsItemToDictionary(CustomMethodResultItem);

                    // If we get our instance name back then set it but remember original instance name
                    if (AttributesDict.ContainsKey(InstanceNameAttr))
                    {
                        // When the hook returns a name, OriginalInstanceNameDict maps that name to
                        // the one passed in, and the ref parameter InstanceName takes the new
                        // value so the caller sees it. Add throws if the returned name is already
                        // recorded on this relation.
                        if (MultiQuantityRelObj.OriginalInstanceNameDict == null)
                        {
                            MultiQuantityRelObj.OriginalInstanceNameDict = new Dictionary<string, string>();
                        }
                        MultiQuantityRelObj.OriginalInstanceNameDict.Add(AttributesDict[InstanceNameAttr], InstanceName);
                        InstanceName = AttributesDict[InstanceNameAttr];
                    }
                }
            }

            // Create Instance item
            Item CreatedInstanceItem = null;
            try
            {
                // The instance relationship is created with Versioning.Ignore and then registered
                // under the possibly renamed name. Either exception kind is rewrapped into a
                // PwbException naming the instance and main class, keeping only the original
                // message.
                CreatedInstanceItem = MultiQuantityRelObj.CreateRelation(null, InstanceType, AttributesDict, ArasUtil.Versioning.Ignore, AdditionalInfoDict);
                MultiQuantityRelObj.AddInstance(InstanceName, CreatedInstanceItem);
            }
            catch (PwbException PwbExc)
            {
                throw new PwbException("Could not add instance '" + InstanceName + "' to '" + MultiQuantityRelObj.GetPdmMainClass() + "' relation. (" + PwbExc.Message + ")");
            }
            catch (Exception Exc)
            {
                throw new PwbException("Could not add instance '" + InstanceName + "' to '" + MultiQuantityRelObj.GetPdmMainClass() + "' relation. (" + Exc.Message + ")");
            }

            //Lock PDM Multi Quantity Object
            MultiQuantityRelObj.BasicLock();

            //Allow customers to call their own actions after the instance was created
            string ProcessReplaceInstanceMethodName = _PdmSessionInfoObj.GetProcessReplaceInstanceMethodName();
            // The relation is locked only after a successful creation, since any failure above
            // throws first. The replace hook runs only when a method is configured, an item was
            // created and ReplacesId is set. Its failures are logged and swallowed, so the created
            // item is still returned.
            if (!_ArasUtilObj.IsNullOrEmpty(ProcessReplaceInstanceMethodName))
            {
                //Create a dictionary for our custom methods
                //We want to know which instances are the original one (or the previous)
                if (CreatedInstanceItem != null && !string.IsNullOrEmpty(ReplacesId))
                {
                    _Log.WriteLine("ConfigFilterUtil.AddInstanceToMultiQuantityRel -> InstanceName:'" + InstanceName + "', ReplacesId:'" + ReplacesId + "'", true);
                    IDictionary<string, string> Custom_ReplaceInstance_AttributesDict = new Dictionary<string, string>();
                    Custom_ReplaceInstance_AttributesDict.Add("InstanceName", InstanceName);
                    Custom_ReplaceInstance_AttributesDict.Add("ReplacesId", ReplacesId);

                    //Instantiate util to call our CustomMethod
                    PdmNodeUtil PdmNodeUtilObj = new PdmNodeUtil();
                    //The callback dictionary is null, and the new expanded PDM Class is null as well
                    try
                    {
                        // The hook receives a two-entry dictionary holding the final instance name
                        // and ReplacesId; all other optional arguments are null.
                        Item CustomMethodCallResult = PdmNodeUtilObj.CallCustomServerMethodWithDialogsInternal(_Innovator, _PdmSessionInfoObj, _Log, _ArasUtilObj, ProcessReplaceInstanceMethodName, Custom_ReplaceInstance_AttributesDict, null, null, null, null, null, null, null, null);
                        _ArasUtilObj.CheckItem(CustomMethodCallResult);
                    }
                    catch (Exception Exc)
                    {
                        _Log.WriteLine("ConfigFilterUtil.AddInstanceToMultiQuantityRel -> caught error while trying to call '" + ProcessReplaceInstanceMethodName + "': '" + Exc.Message + "'", true);
                        _Log.WriteLine(Exc.StackTrace, true);
                    }
                }
            }

            return CreatedInstanceItem;
        }

        /// <summary>
        /// Similar to 'GetInstanceItems', but with a configuration specified
        /// </summary>
        public IDictionary<string, Item> GetConfiguredInstanceItems(Item MultiQtyRelItem, string ConfigurationContext)
        {
            // GetInstanceNameAndRelType throws for any relation type other than the BOM part or
            // CAD document structure, before any query is made.
            string InstanceNameAttr = "";
            string InstanceRelationType = "";
            GetInstanceNameAndRelType(MultiQtyRelItem, ref InstanceNameAttr, ref InstanceRelationType);
            return GetConfiguredInstanceItems(MultiQtyRelItem, InstanceNameAttr, InstanceRelationType, ConfigurationContext);
        }

        /// <summary>
        /// With configuration context (if given)
        /// </summary>
        public IDictionary<string, Item> GetConfiguredInstanceItems(Item MultiQtyRelItem, string InstanceNameAttr, string InstanceRelationType, string ConfigurationContext)
        {
            IDictionary<string, Item> RetDict = new Dictionary<string, Item>();
            _Log.WriteLine("ConfigFilterUtil.GetConfiguredInstanceItems -> InstanceNameAttr:'" + InstanceNameAttr + "', InstanceRelationType:'" + InstanceRelationType + "', ConfigurationContext:'" + ConfigurationContext + "'", true);

            string MultiQtyRelTypeStr = MultiQtyRelItem.getType();
            string MultiQtyRelIdStr = MultiQtyRelItem.getID();
            _Log.WriteLine("ConfigFilterUtil.GetConfiguredInstanceItems -> MultiQtyRelTypeStr:'" + MultiQtyRelTypeStr + "', MultiQtyRelIdStr:'" + MultiQtyRelIdStr + "'", true);
            string SourcePdmObjectIdStr = MultiQtyRelItem.getProperty("source_id");
            string SourcePdmObjectType = MultiQtyRelItem.getPropertyAttribute("source_id", "type");
            _Log.WriteLine("ConfigFilterUtil.GetConfiguredInstanceItems -> SourceId:'" + SourcePdmObjectIdStr + "', SourceType:'" + SourcePdmObjectType + "'", true);
            // The source object of the multi-quantity relation is loaded by its type and id so
            // that a tree can be expanded from it.
            Item SourcePdmItem = _Innovator.getItemById(SourcePdmObjectType, SourcePdmObjectIdStr);
            _ArasUtilObj.CheckItem(SourcePdmItem);
            PdmObject SourcePdmObject = new PdmObject(_Innovator, _PdmSessionInfoObj, ref SourcePdmItem, ref _Log);

            // Use PwbPdmTree
            PdmTree CurPdmTree = new PdmTree(_Innovator, _PdmSessionInfoObj, SourcePdmObject, ref _Log);
            // Only one level, not all levels
            CurPdmTree.LevelsToExpand = 1;
            // Expands, one level from the source, only the relationships of this relation's type,
            // applying the configuration context. The instances found are those of the expanded
            // relation, not a direct query of all stored ones.
            CurPdmTree.LeftToRightMultiExpand(SourcePdmObjectIdStr, SourcePdmObjectType, MultiQtyRelTypeStr, "", "", ConfigurationContext);

            // Find the expanded multi quantity relation
            IDictionary<string, ExpandTarget> ExpandTargetDict = CurPdmTree.GetExpandTargets();
            PdmRelation MultiQtyPdmRel = null;
            bool MultiQtyTempItemsSortedTypeBreak = false;
            // Searches every expand target for the relation whose id matches the passed item. The
            // flag ends the outer loop once the inner loop has found it; MultiQtyPdmRel stays null
            // if no expanded relation has that id.
            foreach (KeyValuePair<string, ExpandTarget> ExpandTargetEntry in ExpandTargetDict)
            {
                _Log.WriteLine("ConfigFilterUtil.GetConfiguredInstanceItems -> ExpandTargetEntry.Key:'" + ExpandTargetEntry.Key + "'", true);
                foreach (PdmRelation CurMultQtyPdmRel in ExpandTargetEntry.Value.PdmRels)
                {
                    if (CurMultQtyPdmRel.InternalItem.getID().Equals(MultiQtyRelIdStr))
                    {
                        _Log.WriteLine("ConfigFilterUtil.GetConfiguredInstanceItems -> '" + CurMultQtyPdmRel.ExpandedInConfigurationContext + "' (before)", true);
                        MultiQtyPdmRel = CurMultQtyPdmRel;
                        MultiQtyPdmRel.ExpandedInConfigurationContext = CurMultQtyPdmRel.ExpandedInConfigurationContext;
                        _Log.WriteLine("ConfigFilterUtil.GetConfiguredInstanceItems -> '" + CurMultQtyPdmRel.ExpandedInConfigurationContext + "' / '" + MultiQtyPdmRel.ExpandedInConfigurationContext + "' (after)", true);
                        MultiQtyTempItemsSortedTypeBreak = true;
                        break;
                    }
                }
                if (MultiQtyTempItemsSortedTypeBreak) break;
            }

            if (MultiQtyPdmRel != null)
            {
                _Log.WriteLine("ConfigFilterUtil.GetConfiguredInstanceItems -> MultiQtyPdmRel != null -> MultiQtyPdmRel.ExpandedInConfigurationContext:'" + MultiQtyPdmRel.ExpandedInConfigurationContext + "'", true);
                // The name attribute is chosen here from the relation type: the BOM attribute for
                // the BOM part structure, the CAD attribute otherwise. The InstanceNameAttr
                // parameter is only logged.
                string CurInstanceName = MultiQtyRelTypeStr.Equals(GetSessionInfo().GetArasBomPartStructMainClass()) ? GetSessionInfo().GetBomInstNameAttr() : GetSessionInfo().GetCadInstNameAttr();
                foreach (Item CurInstItem in MultiQtyPdmRel.InstanceRelationDict.Values)
                {
                    // Instance name
                    string InstanceName = CurInstItem.getProperty(CurInstanceName);
                    _Log.WriteLine("ConfigFilterUtil.GetConfiguredInstanceItems -> adding InstanceName:'" + InstanceName + "'", true);
                    // Dictionary.Add throws on a repeated name and on a null name, so this path
                    // makes no modified_on comparison between duplicates.
                    RetDict.Add(InstanceName, CurInstItem);
                }
            }
            else
            {
                _Log.WriteLine("ConfigFilterUtil.GetConfiguredInstanceItems -> MultiQtyPdmRel == null", true);
            }
            // An empty dictionary comes back when no expanded relation matched the passed id.
            return RetDict;
        }

        /// <summary>
        /// Get instance items below multi quantity relation
        /// </summary>
        public IDictionary<string, Item> GetInstanceItems(Item MultiQtyRelItem, string ConfigurationContext)
        {
            string InstanceNameAttr = "";
            string InstanceRelationType = "";
            GetInstanceNameAndRelType(MultiQtyRelItem, ref InstanceNameAttr, ref InstanceRelationType);

            // The overload decides between the configured and the direct path.
            return GetInstanceItems(MultiQtyRelItem, InstanceNameAttr, InstanceRelationType, ConfigurationContext);
        }

        /// <summary>
        /// Get list of instance items below multi quantity relation
        /// </summary>
        public IDictionary<string, Item> GetInstanceItems(Item MultiQtyRelItem, string InstanceNameAttr, string InstanceRelationType, string ConfigurationContext)
        {
            string MultiQtyRelTypeStr = MultiQtyRelItem.getType();
            // Only BOM part and CAD document structures with a non-empty context take the
            // configured path. Every other case, including those two types without a context, is
            // read directly below.
            if (MultiQtyRelTypeStr.Equals(_PdmSessionInfoObj.GetArasBomPartStructMainClass()) || MultiQtyRelTypeStr.Equals(_PdmSessionInfoObj.GetCadDocStructMainClass()))
            {
                if (!_ArasUtilObj.IsNullOrEmpty(ConfigurationContext))
                {
                    return GetConfiguredInstanceItems(MultiQtyRelItem, InstanceNameAttr, InstanceRelationType, ConfigurationContext);
                }
            }

            IDictionary<string, Item> RetDict = new Dictionary<string, Item>();
            try
            {
                _Log.WriteLine("ConfigFilterUtil.GetInstanceItems -> MultiQtyRelItem.getID():'" + MultiQtyRelItem.getID() + "', InstanceNameAttr:''" + InstanceNameAttr + "', InstanceRelationType:'" + InstanceRelationType + "'", true);

                // Direct AML get of all instance relationships whose source is this relation, with
                // no configuration filtering.
                Item InstanceRelationItem = _Innovator.newItem(InstanceRelationType, "get");
                InstanceRelationItem.setProperty("source_id", MultiQtyRelItem.getID());
                InstanceRelationItem = InstanceRelationItem.apply();
                if (InstanceRelationItem == null)
                {
                    _Log.WriteLine("ConfigFilterUtil.GetInstanceItems -> RelatedItems == null !", true);
                    return RetDict;
                }

                //Go through all related items
                int RelatedItemCount = InstanceRelationItem.getItemCount();
                for (int i = 0; i < RelatedItemCount; i++)
                {
                    Item CurInstanceRelationItem = InstanceRelationItem.getItemByIndex(i);
                    _ArasUtilObj.CheckItem(CurInstanceRelationItem);
                    string CurInstanceName = CurInstanceRelationItem.getProperty(InstanceNameAttr);
                    _Log.WriteLine("ConfigFilterUtil.GetInstanceItems -> " + (i + 1).ToString() + "/" + RelatedItemCount.ToString() + ": '" + CurInstanceName + "'", true);
                    // Nameless instances are keyed by their own item id, so two of them never
                    // share a key and none is dropped.
                    if (_ArasUtilObj.IsNullOrEmpty(CurInstanceName))
                    {
                        CurInstanceName = CurInstanceRelationItem.getID();
                        _Log.WriteLine("ConfigFilterUtil.GetInstanceItems -> no instance name, using ID:'" + CurInstanceName + "'", true);
                    }
                    if (!RetDict.ContainsKey(CurInstanceName))
                    {
                        RetDict.Add(CurInstanceName, CurInstanceRelationItem);
                    }
                    else
                    {
                        // Name already exists, so the one with the newest modification date should be used
                        _Log.WriteLine("ConfigFilterUtil.GetInstanceItems -> instance name '" + CurInstanceName + "' already exists !", true);
                        Item ExistingItem = RetDict[CurInstanceName];
                        // Same rule as GetInstanceInfoInMultiQuantityRel: the item whose
                        // modified_on string sorts later wins, and on a tie the first item read
                        // stays.
                        if (ExistingItemIsOlder(ExistingItem, CurInstanceRelationItem))
                        {
                            _Log.WriteLine("ConfigFilterUtil.GetInstanceItems -> ModifiedOnNew > ModifiedOnExisting, replacing the instance", true);
                            RetDict[CurInstanceName] = CurInstanceRelationItem;
                        }
                        else
                        {
                            _Log.WriteLine("ConfigFilterUtil.GetInstanceItems -> ModifiedOnNew <= ModifiedOnExisting, not replacing the instance", true);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any exception inside the block ends the read here, including a CheckItem failure
                // on a single instance. Entries added before it stay in the returned dictionary.
                _Log.WriteLine("ConfigFilterUtil.GetInstanceItems -> instance relation of type: '" + InstanceRelationType + "' was not found!", true);
            }

            return RetDict;
        }

        /// <summary>
        /// Compares the raw modified_on strings with string.CompareTo, a culture-sensitive string
        /// comparison, not parsed dates. Returns true only when the new string sorts strictly after
        /// the existing one, so equal values keep the existing item.
        /// </summary>
        private bool ExistingItemIsOlder(Item ExistingItem, Item NewItem)
        {
            bool ExistingItemIsOlder = false;
            _ArasUtilObj.CheckItem(ExistingItem);
            _ArasUtilObj.CheckItem(NewItem);
            string ExistingModifiedOnStr = ExistingItem.getProperty("modified_on");
            string NewModifiedOnStr = NewItem.getProperty("modified_on");
            _Log.WriteLine("ConfigFilterUtil.ExistingItemIsOlder -> ModifiedOnNew:'" + NewModifiedOnStr + "', ModifiedOnExisting:'" + ExistingModifiedOnStr + "'", true);
            // Newer item should have a greater ModifiedOn value
            if (NewModifiedOnStr.CompareTo(ExistingModifiedOnStr) > 0)
            {
                _Log.WriteLine("ConfigFilterUtil.ExistingItemIsOlder -> ModifiedOnNew > ModifiedOnExisting, ExistingItemIsOlder = 'true'", true);
                ExistingItemIsOlder = true;
            }
            else
            {
                _Log.WriteLine("ConfigFilterUtil.ExistingItemIsOlder -> ModifiedOnNew <= ModifiedOnExisting, ExistingItemIsOlder = 'false'", true);
            }
            return ExistingItemIsOlder;
        }

        /// <summary>
        /// Exactly two types are accepted. A BOM part structure gives the BOM name attribute and
        /// instance type; a CAD document structure overwrites both with the CAD ones; any other
        /// type logs and throws before either ref value changes.
        /// </summary>
        private void GetInstanceNameAndRelType(Item MultiQtyRelItem, ref string InstanceNameAttr, ref string InstanceRelationType)
        {
            string MultiQtyRelTypeStr = MultiQtyRelItem.getType();
            if (!MultiQtyRelTypeStr.Equals(_PdmSessionInfoObj.GetArasBomPartStructMainClass()) && !MultiQtyRelTypeStr.Equals(_PdmSessionInfoObj.GetCadDocStructMainClass()))
            {
                _Log.WriteLine("ConfigFilterUtil.GetInstanceNameAndRelType -> '" + MultiQtyRelTypeStr + "' != '" + _PdmSessionInfoObj.GetArasBomPartStructMainClass() + "' || '" + _PdmSessionInfoObj.GetCadDocStructMainClass() + "' !", true);
                throw new PwbException("ConfigFilterUtil.GetInstanceNameAndRelType -> relation type '" + MultiQtyRelTypeStr + "' is not supported !");
            }
            InstanceNameAttr = _PdmSessionInfoObj.GetBomInstNameAttr();
            InstanceRelationType = _PdmSessionInfoObj.GetArasBomInstanceType();
            if (MultiQtyRelTypeStr.Equals(_PdmSessionInfoObj.GetCadDocStructMainClass()))
            {
                InstanceNameAttr = _PdmSessionInfoObj.GetCadInstNameAttr();
                InstanceRelationType = _PdmSessionInfoObj.GetArasCadInstanceType();
            }
        }

        /// <summary>
        /// Returns the same object as _PdmSessionInfoObj; the methods here use both forms
        /// interchangeably.
        /// </summary>
        private PdmSessionInfo GetSessionInfo()
        {
            return _PdmSessionInfoObj;
        }
    }
}
